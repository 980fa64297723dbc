namespace KRPC.Service.Scanner
{
    /// <summary>
    /// A parameter of a procedure.
    /// </summary>
    public sealed class ParameterSignature
    {
        internal ParameterSignature (ProcedureParameter parameter, TypeSpec spec)
        {
            Name = parameter.Name;
            Spec = spec;
            HasDefaultValue = parameter.HasDefaultValue;
            DefaultValue = parameter.DefaultValue;
        }

        public string Name { get; private set; }

        public TypeSpec Spec { get; private set; }

        public bool HasDefaultValue { get; private set; }

        /// <summary>
        /// The value of the parameter when the call gives none. Valid only if
        /// <see cref="HasDefaultValue"/> is true.
        /// </summary>
        internal object DefaultValue { get; private set; }
    }
}
