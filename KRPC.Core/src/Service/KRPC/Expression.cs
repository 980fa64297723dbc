using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.Service.KRPC
{
    /// <summary>
    /// An expression that the server can evaluate for a client.
    /// </summary>
    [KRPCClass (Service = "KRPC")]
    public sealed class Expression : Equatable<Expression>
    {
        readonly string name;

        Expression (string variableName)
        {
            name = variableName;
        }

        /// <summary>
        /// The state variable of the given name: a value kept between evaluations. It cannot be
        /// streamed.
        /// </summary>
        [KRPCMethod]
        public static Expression StateVariable (string name)
        {
            return new Expression (name);
        }

        public override bool Equals (Expression other)
        {
            return !ReferenceEquals (other, null) && name == other.name;
        }

        public override int GetHashCode ()
        {
            return name == null ? 0 : name.GetHashCode ();
        }
    }
}
