using System.Collections.Generic;
using KRPC.Service.Scanner;

namespace KRPC.Service.Messages
{
    /// <summary>
    /// A call of a procedure, with its arguments.
    /// </summary>
    public sealed class ProcedureCall
    {
        public ProcedureCall (string service, string procedure)
        {
            Service = service;
            Procedure = procedure;
            Arguments = new List<Argument> ();
        }

        public string Service { get; private set; }

        public string Procedure { get; private set; }

        public IList<Argument> Arguments { get; private set; }

        /// <summary>
        /// The signature of the procedure, once looked up.
        /// </summary>
        public ProcedureSignature CachedSignature { get; set; }
    }
}
