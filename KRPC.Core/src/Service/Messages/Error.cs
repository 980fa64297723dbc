namespace KRPC.Service.Messages
{
    /// <summary>
    /// An error of a call or a request: the exception it raised.
    /// </summary>
    public sealed class Error
    {
        public Error (string description, string stackTrace)
        {
            Description = description;
            StackTrace = stackTrace;
        }

        /// <summary>
        /// The service that raised the error.
        /// </summary>
        public string Service { get; set; }

        /// <summary>
        /// The short name of the type of the exception.
        /// </summary>
        public string Exception { get; set; }

        public string Description { get; set; }

        public string StackTrace { get; set; }

        /// <summary>
        /// Whether the error only holds the result back, see <see cref="Services.IsHeld(Error)"/>.
        /// </summary>
        internal bool Held { get; set; }
    }
}
