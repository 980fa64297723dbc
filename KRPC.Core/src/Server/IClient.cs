using System;

namespace KRPC.Server
{
    /// <summary>
    /// A client connected to a server.
    /// </summary>
    public interface IClient
    {
        /// <summary>
        /// The name the client gave. May throw <see cref="ClientDisconnectedException"/>.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Identifies the client.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// The address the client connected from.
        /// </summary>
        string Address { get; }

        /// <summary>
        /// Whether the client is still connected.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Disconnect the client.
        /// </summary>
        void Close ();
    }

    /// <summary>
    /// A client that communicates over a stream of type T.
    /// </summary>
    public interface IClient<T> : IClient, IEquatable<IClient<T>>
    {
        T Stream { get; }
    }
}
