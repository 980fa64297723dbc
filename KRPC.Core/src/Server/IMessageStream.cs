using KRPC.Service.Messages;

namespace KRPC.Server
{
    /// <summary>
    /// A stream of messages to and from a client: requests in, responses and stream updates out.
    /// </summary>
    public interface IMessageStream
    {
        /// <summary>
        /// Whether a request can be read without waiting.
        /// </summary>
        bool DataAvailable { get; }

        /// <summary>
        /// Read a request.
        /// </summary>
        Request Read ();

        /// <summary>
        /// Send a response.
        /// </summary>
        void Write (Response value);

        /// <summary>
        /// Send a stream update.
        /// </summary>
        void Write (StreamUpdate value);

        /// <summary>
        /// Tell the client, with the next stream update, that a stream has been removed.
        /// </summary>
        void StreamRemoved (ulong id);

        /// <summary>
        /// End the client's session, telling it why.
        /// </summary>
        void Disconnect (DisconnectReason reason, string message);

        /// <summary>
        /// Close the stream.
        /// </summary>
        void Close ();
    }
}
