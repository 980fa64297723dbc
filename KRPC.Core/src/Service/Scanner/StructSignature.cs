/*
 * Records a service struct's name, its C# type and its fields. Services indexes each struct by the
 * C# type, and ValueCodec finds the fields through that index.
 */
using System;
using System.Collections.Generic;

namespace KRPC.Service.Scanner
{
    /// <summary>
    /// A struct of a service.
    /// </summary>
    public sealed class StructSignature
    {
        internal StructSignature (string name, Type underlyingType)
        {
            Name = name;
            UnderlyingType = underlyingType;
            Fields = new List<StructFieldSignature> ();
        }

        public string Name { get; private set; }

        public Type UnderlyingType { get; private set; }

        /// <summary>
        /// The order of this list is the wire order: ValueCodec writes and reads struct fields as
        /// tuple items by index.
        /// </summary>
        public IList<StructFieldSignature> Fields { get; private set; }
    }
}
