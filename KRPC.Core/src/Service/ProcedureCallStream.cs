using System;
using Google.Protobuf;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Service.KRPC;
using KRPC.Service.Messages;
using KRPC.Service.Scanner;
using InvalidOperationException = KRPC.Service.KRPC.InvalidOperationException;

namespace KRPC.Service
{
    /// <summary>
    /// Re-runs one procedure call on each update and sets Changed only when the encoded result
    /// differs from the previous one, or when the call produces an error without a value.
    /// </summary>
    sealed class ProcedureCallStream : Stream
    {
        ProcedureSignature procedure;
        StreamContinuation continuation;

        public ProcedureCallStream (ProcedureCall call)
        {
            var services = Services.Instance;
            procedure = services.GetProcedureSignature (call);
            var name = procedure.FullyQualifiedName;
            // These checks run in the constructor, so no stream is ever created for an internal
            // procedure, an event-returning procedure, the state-variable expression or the tick
            // procedures.
            if (procedure.Internal)
                throw new InvalidOperationException (name + " is internal, and cannot be streamed.");
            if (procedure.HasReturnType && procedure.ReturnSpec.Type == typeof (Event))
                throw new InvalidOperationException (name + " returns an event, and cannot be streamed.");
            if (name == "KRPC.Expression_static_StateVariable")
                throw new InvalidOperationException (name + " cannot be streamed.");
            if (name == "KRPC.HoldTick" || name == "KRPC.NextTick" || name == "KRPC.ReleaseTick")
                throw new InvalidOperationException (name + " cannot be streamed.");
            // The decoded arguments are discarded. Any exception from decoding escapes the
            // constructor, so no stream is created.
            services.GetArguments (procedure, call.Arguments);
            continuation = new StreamContinuation (call);
        }

        public override void UpdateInternal ()
        {
            var result = StreamResult.Result;
            // Snapshot the previous result before RunInto overwrites it, so that a held call can
            // put it back through Restore.
            var wasSet = result.HasValue;
            var oldValue = result.Value;
            var oldSpec = result.Spec;
            var oldEncodedValue = result.EncodedValue;
            ByteString encodedValue;
            try
            {
                continuation.RunInto (result);
            }
            catch (YieldException)
            {
                return; // Repeat the call on the next update
            }
            catch (Exception exn)
            {
                // A held exception restores the previous result and leaves Changed as it was. Any
                // other exception becomes the stream's error.
                if (Services.IsHeld (exn))
                    Restore (wasSet, oldValue, oldSpec, oldEncodedValue);
                else
                    SetError(exn);
                return;
            }
            // The call is ready, record the result if it is held or check that
            // it changed before accepting it as a stream update
            if (result.HasError && Services.IsHeld (result.Error))
            {
                // Restore result from the previous call
                Restore (wasSet, oldValue, oldSpec, oldEncodedValue);
            }
            else if (!result.HasValue)
            {
                // An error without a value always counts as a change. Having neither an error nor
                // a value is reported through RanWithNoValue instead.
                if (result.HasError)
                    Changed = true;
                else
                    RanWithNoValue ();
            }
            else
            {
                try
                {
                    // Encode the result and check that it has changed
                    // Note: we cannot simply check !StreamResult.Empty
                    //       as an exception result may not have a value.
                    encodedValue = Stream.Encode(result);
                }
                catch (ServiceException exn)
                {
                    // An encoding failure becomes the stream's error instead of escaping the
                    // update.
                    SetError (exn);
                    return;
                }
                // OR-ed so that a change not yet reported is not cleared. The first value (wasSet
                // false) always counts as a change.
                Changed |= (!wasSet || !encodedValue.Equals (oldEncodedValue));
            }
        }

        /// <summary>
        /// Reset first so that no field from the held call survives. An empty previous result stays
        /// empty.
        /// </summary>
        void Restore (bool wasSet, object value, TypeSpec spec, ByteString encodedValue)
        {
            var result = StreamResult.Result;
            result.Reset ();
            if (!wasSet)
                return; // Old result is empty, just leave cleared result
            result.Spec = spec;
            result.Value = value;
            result.EncodedValue = encodedValue;
            // Don't set changed, keep return value from previous call
        }
    }
}
