using System.Collections.Generic;

namespace KRPC.Service.Messages
{
    /// <summary>
    /// The new results of a client's streams.
    /// </summary>
    public sealed class StreamUpdate
    {
        public StreamUpdate ()
        {
            Results = new List<StreamResult> ();
        }

        public IList<StreamResult> Results { get; private set; }
    }
}
