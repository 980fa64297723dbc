namespace KRPC.Service.Messages
{
    /// <summary>
    /// The result of a stream.
    /// </summary>
    public sealed class StreamResult
    {
        public StreamResult ()
        {
            Result = new ProcedureResult ();
        }

        /// <summary>
        /// The id of the stream.
        /// </summary>
        public ulong Id { get; set; }

        public ProcedureResult Result { get; set; }
    }
}
