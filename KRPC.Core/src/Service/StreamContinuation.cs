using System;
using KRPC.Service.Messages;
using KRPC.Service.Scanner;

namespace KRPC.Service
{
    /// <summary>
    /// Runs a procedure call, and again the continuation it yields until the call completes.
    /// </summary>
    public sealed class StreamContinuation
    {
        readonly ProcedureCall call;
        YieldException continuation;

        public StreamContinuation (ProcedureCall procedureCall)
        {
            call = procedureCall;
        }

        /// <summary>
        /// Run the call, or the continuation it last yielded, putting its return value or error
        /// into the result. Throws <see cref="YieldException"/> when the call has to run again
        /// later; the next run then runs the continuation it yielded.
        /// </summary>
        public void RunInto (ProcedureResult result)
        {
            result.Reset ();
            ProcedureSignature procedure = null;
            object value;
            try {
                procedure = Services.Instance.GetProcedureSignature (call);
                if (continuation != null) {
                    var yielded = continuation;
                    continuation = null;
                    value = yielded.CallUntyped ();
                } else {
                    var arguments = Services.Instance.GetArguments (procedure, call.Arguments);
                    value = Services.Invoke (procedure, arguments);
                }
            } catch (YieldException e) {
                continuation = e;
                throw;
            } catch (Exception e) {
                result.Error = Services.MakeError (call.Service, e);
                return;
            }
            if (procedure.HasReturnType) {
                result.Spec = procedure.ReturnSpec;
                result.Value = value;
            }
        }
    }
}
