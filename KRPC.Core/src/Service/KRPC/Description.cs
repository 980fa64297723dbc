/*
 * Builds the protobuf description of every scanned service that clients read, and keeps it until
 * the scan changes. The Services getter compares the current Services.Instance with the one last
 * described and rebuilds only when they differ. Describe walks each service's procedures, classes,
 * enumerations and structs. Type specs are turned into Proto.Type trees by a recursive Describe,
 * with Code mapping each TypeKind to its protobuf type code. The two static fields form the cache
 * and are written together in the getter.
 */
using System;
using System.Linq;
using KRPC.Service.Scanner;
using Proto = KRPC.Schema.KRPC;

namespace KRPC.Service.KRPC
{
    /// <summary>
    /// The description of the services that clients read.
    /// </summary>
    static class Description
    {
        /// <summary>
        /// The Services instance that the cached description was built from; null until the first
        /// read, so the first read always builds.
        /// </summary>
        static Services scanned;
        static Proto.Services services;

        /// <summary>
        /// The description of <see cref="Service.Services.Instance"/>, made once per scan.
        /// </summary>
        public static Proto.Services Services {
            get {
                var current = global::KRPC.Service.Services.Instance;
                // A new Services.Instance, for example after a rescan, makes the next read
                // rebuild; otherwise every caller gets the same Proto.Services object.
                if (scanned != current) {
                    services = Describe (current);
                    scanned = current;
                }
                return services;
            }
        }

        static Proto.Services Describe (Services signatures)
        {
            var result = new Proto.Services ();
            foreach (var signature in signatures.Signatures.Values) {
                var service = new Proto.Service { Name = signature.Name };
                foreach (var procedure in signature.Procedures.Values)
                    service.Procedures.Add (Describe (procedure));
                foreach (var cls in signature.Classes.Values)
                    service.Classes.Add (new Proto.Class { Name = cls.Name });
                foreach (var enumeration in signature.Enumerations.Values) {
                    var message = new Proto.Enumeration { Name = enumeration.Name, Flags = enumeration.Flags };
                    // Each key-value pair of the enumeration's values becomes one named value, in
                    // the order the dictionary enumerates them.
                    message.Values.Add (enumeration.Values.Select (x => new Proto.EnumerationValue { Name = x.Key, Value = x.Value }));
                    service.Enumerations.Add (message);
                }
                foreach (var structure in signature.Structs.Values) {
                    var message = new Proto.Struct { Name = structure.Name };
                    // Struct fields keep the order of structure.Fields, and each field's type goes
                    // through the recursive type description.
                    message.Fields.Add (structure.Fields.Select (x => new Proto.StructField { Name = x.Name, Type = Describe (x.Spec) }));
                    service.Structs.Add (message);
                }
                result.Services_.Add (service);
            }
            return result;
        }

        static Proto.Procedure Describe (ProcedureSignature procedure)
        {
            var result = new Proto.Procedure { Name = procedure.Name, Internal = procedure.Internal };
            foreach (var parameter in procedure.Parameters) {
                var message = new Proto.Parameter { Name = parameter.Name, Type = Describe (parameter.Spec) };
                // The default is encoded with the parameter's own spec, so a client decodes it
                // exactly as it would an argument of that type.
                if (parameter.HasDefaultValue)
                    message.DefaultValue = ValueCodec.Encode (parameter.DefaultValue, parameter.Spec);
                result.Parameters.Add (message);
            }
            // A procedure without a return type leaves ReturnType unset, rather than setting it to
            // some empty type.
            if (procedure.HasReturnType)
                result.ReturnType = Describe (procedure.ReturnSpec);
            return result;
        }

        static Proto.Type Describe (TypeSpec spec)
        {
            var result = new Proto.Type { Code = Code (spec.Kind), Nullable = spec.Nullable };
            // Service and Name are copied only for named types such as classes, enumerations and
            // structs; for other types both fields keep their protobuf defaults.
            if (spec.Name != null) {
                result.Service = spec.Service;
                result.Name = spec.Name;
            }
            // Type arguments recurse in order: a dictionary of string to a list of double yields
            // one nested type for the string and one for the list, which in turn nests the double.
            result.Types_.Add (spec.Types.Select (Describe));
            return result;
        }

        static Proto.Type.Types.TypeCode Code (TypeKind kind)
        {
            // An unmapped kind throws ArgumentException, which fails the whole description being
            // built.
            switch (kind) {
            case TypeKind.Double:
                return Proto.Type.Types.TypeCode.Double;
            case TypeKind.Float:
                return Proto.Type.Types.TypeCode.Float;
            case TypeKind.SInt32:
                return Proto.Type.Types.TypeCode.Sint32;
            case TypeKind.SInt64:
                return Proto.Type.Types.TypeCode.Sint64;
            case TypeKind.UInt32:
                return Proto.Type.Types.TypeCode.Uint32;
            case TypeKind.UInt64:
                return Proto.Type.Types.TypeCode.Uint64;
            case TypeKind.Bool:
                return Proto.Type.Types.TypeCode.Bool;
            case TypeKind.String:
                return Proto.Type.Types.TypeCode.String;
            case TypeKind.Bytes:
                return Proto.Type.Types.TypeCode.Bytes;
            case TypeKind.Enum:
                return Proto.Type.Types.TypeCode.Enumeration;
            case TypeKind.Class:
                return Proto.Type.Types.TypeCode.Class;
            case TypeKind.Struct:
                return Proto.Type.Types.TypeCode.Struct;
            case TypeKind.Tuple:
                return Proto.Type.Types.TypeCode.Tuple;
            case TypeKind.List:
                return Proto.Type.Types.TypeCode.List;
            case TypeKind.Set:
                return Proto.Type.Types.TypeCode.Set;
            case TypeKind.Dictionary:
                return Proto.Type.Types.TypeCode.Dictionary;
            case TypeKind.Event:
                return Proto.Type.Types.TypeCode.Event;
            case TypeKind.ProcedureCall:
                return Proto.Type.Types.TypeCode.ProcedureCall;
            case TypeKind.Stream:
                return Proto.Type.Types.TypeCode.Stream;
            case TypeKind.Services:
                return Proto.Type.Types.TypeCode.Services;
            default:
                throw new ArgumentException ("No type code for " + kind);
            }
        }
    }
}
