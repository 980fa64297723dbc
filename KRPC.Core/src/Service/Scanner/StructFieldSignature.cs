using System.Reflection;

namespace KRPC.Service.Scanner
{
    /// <summary>
    /// A field of a struct.
    /// </summary>
    public sealed class StructFieldSignature
    {
        internal StructFieldSignature (PropertyInfo property, TypeSpec spec)
        {
            Property = property;
            Spec = spec;
        }

        /// <summary>
        /// The name of the C# property.
        /// </summary>
        public string Name {
            get { return Property.Name; }
        }

        public TypeSpec Spec { get; private set; }

        internal PropertyInfo Property { get; private set; }
    }
}
