using KRPC.Service.Attributes;
using KRPC.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace KRPC.Service
{
    /// <summary>
    /// A service procedure parameter.
    /// </summary>
    public sealed class ProcedureParameter
    {
        /// <summary>
        /// Type of the parameter.
        /// </summary>
        public Type Type { get; private set; }

        /// <summary>
        /// Name of the parameter.
        /// Certain names are reserved, and may not be used. See <see cref="Reserved"/>.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Default value of the parameter.
        /// Only valid if <see cref="HasDefaultValue"/> is <c>true</c>, otherwise contains <see cref="DBNull"/>.
        /// </summary>
        public object DefaultValue { get; private set; }

        /// <summary>
        /// Whether the parameter has a default value.
        /// If <c>false</c>, <see cref="DefaultValue"/> is <see cref="DBNull"/>.
        /// </summary>
        public bool HasDefaultValue {
            // DBNull, not null, marks a missing default, so a default of null still counts as a
            // default.
            get { return DefaultValue != DBNull.Value; }
        }

        /// <summary>
        /// Whether the parameter value may be null.
        /// </summary>
        public bool Nullable { get; internal set; }

        /// <summary>
        /// Deep path to any nullable parameters of the parameter.
        /// </summary>
        public IEnumerable<IList<Position>> NullablePaths { get; internal set; }

        /// <summary>
        /// Returns the parameter with the name <see cref="ParameterInfo.Name"/>,
        /// and type <see cref="ParameterInfo.ParameterType"/> retrieved from <c>parameter</c>.
        /// If <c>parameter</c> is optional (<see cref="ParameterInfo.IsOptional"/> is <c>true</c>)
        /// then <see cref="DefaultValue"/> and <see cref="HasDefaultValue"/> are set from
        /// <see cref="ParameterInfo.DefaultValue"/>.
        /// </summary>
        public ProcedureParameter (ParameterInfo parameter)
        {
            Type = parameter.ParameterType;
            Name = parameter.Name;
            // Both IsOptional and the HasDefault flag are required. An optional parameter without
            // a recorded default gets DBNull.
            var hasDefaultValue = parameter.IsOptional && (parameter.Attributes & ParameterAttributes.HasDefault) == ParameterAttributes.HasDefault;
            DefaultValue = hasDefaultValue ? parameter.DefaultValue : DBNull.Value;
            // The attribute overrides any compile-time default, and it also gives a default to a
            // parameter that had none.
            if (parameter.HasAttribute<KRPCDefaultValueAttribute> ())
                DefaultValue = parameter.GetAttribute<KRPCDefaultValueAttribute> ().Value;
            // Materialised once, so Nullable and later readers see the same list.
            NullablePaths = TypeUtils.GetNullablePaths (parameter).ToList ();
            // Nullable if some path is empty or the default is null. For example, "string s =
            // null" is nullable without any nullable path.
            Nullable = NullablePaths.Any (path => path.Count == 0) || (HasDefaultValue && DefaultValue == null);
        }

        /// <summary>
        /// Returns a parameter with a given type and name.
        /// </summary>
        public ProcedureParameter (System.Type type, string name)
        {
            Type = type;
            Name = name;
            DefaultValue = DBNull.Value;
            NullablePaths = new List<IList<Position>> ();
        }
    }
}
