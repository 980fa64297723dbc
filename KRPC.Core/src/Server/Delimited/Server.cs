/*
 * Delimited form of the message server, which creates a length-prefix Connection for each client
 * it accepts.
 */
using KRPC.Server.ProtocolBuffers;
using KRPC.Utils;

namespace KRPC.Server.Delimited
{
    public sealed class Server : Message.Server
    {
        public Server (IServer<IByteStream> server) : base (server)
        {
        }

        internal override Message.Connection CreateConnection (IClient<IByteStream> client)
        {
            return new Connection (this, client);
        }
    }
}
