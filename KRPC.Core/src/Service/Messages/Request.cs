using System.Collections.Generic;
using KRPC.Service.Scanner;

namespace KRPC.Service.Messages
{
    /// <summary>
    /// A request from a client: procedure calls, run in order, answered by one
    /// <see cref="Response"/>.
    /// </summary>
    public sealed class Request
    {
        public Request ()
        {
            Calls = new List<ProcedureCall> ();
        }

        /// <summary>
        /// The id the response carries back.
        /// </summary>
        public ulong Id { get; set; }

        public IList<ProcedureCall> Calls { get; private set; }

        /// <summary>
        /// When the request arrived, as a <see cref="System.Diagnostics.Stopwatch"/> timestamp;
        /// zero if not known.
        /// </summary>
        public long Arrived { get; set; }

        /// <summary>
        /// Decode the arguments that were left encoded when the request was read off the game
        /// thread, as they may name objects of the game. Run on the game thread. An argument that
        /// fails to decode is left encoded, so that the call reports the failure when it runs.
        /// </summary>
        public void DecodeRemaining ()
        {
            foreach (var call in Calls) {
                ProcedureSignature procedure;
                try {
                    procedure = Services.Instance.GetProcedureSignature (call);
                } catch (System.Exception) {
                    continue;
                }
                foreach (var argument in call.Arguments) {
                    try {
                        argument.Decode (procedure);
                    } catch (System.Exception) {
                        // Reported when the call runs.
                    }
                }
            }
        }
    }
}
