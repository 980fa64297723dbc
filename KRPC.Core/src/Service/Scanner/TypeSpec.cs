using System;
using System.Collections.Generic;

namespace KRPC.Service.Scanner
{
    /// <summary>
    /// The type of a parameter, return value, struct field or item of one of these.
    /// </summary>
    public sealed class TypeSpec
    {
        internal TypeSpec (TypeKind kind, Type declaredType, bool nullable, IList<TypeSpec> types, string service, string name)
        {
            Kind = kind;
            DeclaredType = declaredType;
            Type = System.Nullable.GetUnderlyingType (declaredType) ?? declaredType;
            Nullable = nullable;
            Types = types;
            Service = service;
            Name = name;
        }

        public TypeKind Kind { get; private set; }

        /// <summary>
        /// The type of the values, with <see cref="Nullable{T}"/> removed.
        /// </summary>
        public Type Type { get; private set; }

        /// <summary>
        /// The type as the parameter, return value or field declares it.
        /// </summary>
        public Type DeclaredType { get; private set; }

        /// <summary>
        /// Whether the value may be null.
        /// </summary>
        public bool Nullable { get; private set; }

        /// <summary>
        /// The items of a tuple, the element of a list or set, or the key and value of a
        /// dictionary; empty for other kinds.
        /// </summary>
        public IList<TypeSpec> Types { get; private set; }

        /// <summary>
        /// The service of a class, enumeration or struct.
        /// </summary>
        internal string Service { get; private set; }

        /// <summary>
        /// The name of a class, enumeration or struct.
        /// </summary>
        internal string Name { get; private set; }
    }
}
