namespace KRPC.Service.Scanner
{
    /// <summary>
    /// The kinds of values that procedures take and return.
    /// </summary>
    public enum TypeKind
    {
        Double,
        Float,
        SInt32,
        SInt64,
        UInt32,
        UInt64,
        Bool,
        String,
        Bytes,
        Enum,
        Class,
        Tuple,
        Struct,
        List,
        Set,
        Dictionary,
        /// <summary>
        /// <see cref="Service.Event"/>.
        /// </summary>
        Event,
        /// <summary>
        /// <see cref="Messages.ProcedureCall"/>.
        /// </summary>
        ProcedureCall,
        /// <summary>
        /// <see cref="Schema.KRPC.Stream"/>.
        /// </summary>
        Stream,
        /// <summary>
        /// <see cref="Schema.KRPC.Services"/>.
        /// </summary>
        Services
    }
}
