/*
 * Exposes one client session as a message stream by forwarding each read, write, disconnect and
 * close call to its Connection, passing the session's Client so the connection knows which session
 * it acts for.
 */
using KRPC.Service;
using KRPC.Service.Messages;

namespace KRPC.Server.Message
{
    sealed class Stream : IMessageStream
    {
        readonly Client client;
        readonly Connection connection;

        public Stream (Client sessionClient, Connection innerConnection)
        {
            client = sessionClient;
            connection = innerConnection;
        }

        public bool DataAvailable {
            get { return connection.Poll (client); }
        }

        public Request Read ()
        {
            return connection.TakeRequest (client);
        }

        public void Write (Response value)
        {
            connection.Write (client, value);
        }

        public void Write (StreamUpdate value)
        {
            connection.Write (client, value);
        }

        /// <summary>
        /// Unlike the other members, this forwards only the stream id and not the client.
        /// </summary>
        public void StreamRemoved (ulong id)
        {
            connection.StreamRemoved (id);
        }

        public void Disconnect (DisconnectReason reason, string message)
        {
            connection.Disconnect (client, reason, message);
        }

        public void Close ()
        {
            connection.Close (client);
        }
    }
}
