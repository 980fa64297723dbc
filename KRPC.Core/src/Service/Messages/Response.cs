using System.Collections.Generic;

namespace KRPC.Service.Messages
{
    /// <summary>
    /// The answer to a <see cref="Request"/>: a result for each call, or an error for the whole
    /// request.
    /// </summary>
    public sealed class Response
    {
        public Response ()
        {
            Results = new List<ProcedureResult> ();
        }

        /// <summary>
        /// The id of the request.
        /// </summary>
        public ulong Id { get; set; }

        public Error Error { get; set; }

        public bool HasError {
            get { return Error != null; }
        }

        public IList<ProcedureResult> Results { get; private set; }
    }
}
