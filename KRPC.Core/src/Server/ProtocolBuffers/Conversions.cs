/*
 * Converts requests read from the wire schema into the service layer's Request objects, and
 * converts responses, procedure results and stream results back into schema messages for encoding.
 * ToMessage reuses ToMessageOffGameThread, which copies arguments as raw bytes, and then decodes
 * them in a second step. On the way out, an error takes precedence over a value, a null value
 * becomes a flag, and missing error strings are sent as empty ones.
 */
using Google.Protobuf;
using KRPC.Service;
using KRPC.Service.Messages;

namespace KRPC.Server.ProtocolBuffers
{
    /// <summary>
    /// Conversions between the messages of the wire schema and those the services run.
    /// </summary>
    public static class Conversions
    {
        /// <summary>
        /// The request, with its arguments decoded.
        /// </summary>
        public static Request ToMessage (this Schema.KRPC.Request request)
        {
            // Decodes straight after copying, so this overload suits only callers that may run
            // DecodeRemaining where they are.
            var result = request.ToMessageOffGameThread ();
            result.DecodeRemaining ();
            return result;
        }

        /// <summary>
        /// The request, with its arguments left encoded for <see cref="Request.DecodeRemaining"/>
        /// on the game thread.
        /// </summary>
        public static Request ToMessageOffGameThread (this Schema.KRPC.Request request)
        {
            var result = new Request { Id = request.Id };
            foreach (var call in request.Calls) {
                var procedureCall = new ProcedureCall (call.Service, call.Procedure);
                // An argument flagged IsNull gets a null value whatever its Value field holds;
                // positions are passed on as sent, unchecked for order or gaps.
                foreach (var argument in call.Arguments)
                    procedureCall.Arguments.Add (new Argument (argument.Position, argument.IsNull ? null : argument.Value));
                result.Calls.Add (procedureCall);
            }
            return result;
        }

        public static Schema.KRPC.Response ToProtobufMessage (this Response response)
        {
            var result = new Schema.KRPC.Response ();
            // The error and the results are copied independently, so a response that has both
            // sends both.
            if (response.HasError)
                result.Error = response.Error.ToProtobufMessage ();
            foreach (var procedureResult in response.Results)
                result.Results.Add (procedureResult.ToProtobufMessage ());
            return result;
        }

        /// <summary>
        /// The result, with its value encoded. Throws <see cref="ServiceException"/> if the value
        /// cannot be encoded.
        /// </summary>
        public static Schema.KRPC.ProcedureResult ToProtobufMessage (this ProcedureResult procedureResult)
        {
            var result = new Schema.KRPC.ProcedureResult ();
            // An error wins over a value, so an errored result never carries one; a result with
            // neither leaves both fields unset.
            if (procedureResult.HasError)
                result.Error = procedureResult.Error.ToProtobufMessage ();
            else if (procedureResult.HasValue) {
                // A null value is sent as the IsNull flag, so Encode is never called with null.
                if (procedureResult.Value == null)
                    result.IsNull = true;
                else
                    result.Value = Service.Stream.Encode (procedureResult);
            }
            return result;
        }

        public static Schema.KRPC.StreamResult ToProtobufMessage (this StreamResult streamResult)
        {
            return new Schema.KRPC.StreamResult {
                Id = streamResult.Id,
                Result = streamResult.Result.ToProtobufMessage ()
            };
        }

        static Schema.KRPC.Error ToProtobufMessage (this Error error)
        {
            // Google.Protobuf string fields reject null, so each missing part of the error is sent
            // as an empty string.
            return new Schema.KRPC.Error {
                Service = error.Service ?? string.Empty,
                Exception = error.Exception ?? string.Empty,
                Description = error.Description ?? string.Empty,
                StackTrace = error.StackTrace ?? string.Empty
            };
        }
    }
}
