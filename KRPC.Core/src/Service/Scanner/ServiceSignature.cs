/*
 * Holds one service's procedures, classes, enumerations and structs in four dictionaries keyed by
 * name, all created empty by the constructor. Services looks up a call's procedure by name here
 * and collects every service's Structs values into a lookup keyed by underlying type.
 */
using System.Collections.Generic;

namespace KRPC.Service.Scanner
{
    /// <summary>
    /// A service: its procedures, classes, enumerations and structs, by name.
    /// </summary>
    public sealed class ServiceSignature
    {
        internal ServiceSignature (string name)
        {
            Name = name;
            Procedures = new Dictionary<string, ProcedureSignature> ();
            Classes = new Dictionary<string, ClassSignature> ();
            Enumerations = new Dictionary<string, EnumerationSignature> ();
            Structs = new Dictionary<string, StructSignature> ();
        }

        public string Name { get; private set; }

        /// <summary>
        /// Keyed by procedure name: GetProcedureSignature throws RPCException when a call's
        /// procedure is missing from this map.
        /// </summary>
        public IDictionary<string, ProcedureSignature> Procedures { get; private set; }

        public IDictionary<string, ClassSignature> Classes { get; private set; }

        public IDictionary<string, EnumerationSignature> Enumerations { get; private set; }

        public IDictionary<string, StructSignature> Structs { get; private set; }
    }
}
