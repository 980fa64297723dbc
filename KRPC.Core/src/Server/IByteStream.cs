using System;

namespace KRPC.Server
{
    /// <summary>
    /// A stream of bytes to and from a client.
    /// </summary>
    public interface IByteStream
    {
        /// <summary>
        /// Whether bytes can be read without waiting.
        /// </summary>
        bool DataAvailable { get; }

        /// <summary>
        /// Read up to size bytes, returning how many were read.
        /// </summary>
        int Read (byte[] buffer, int offset, int size);

        void Write (byte[] buffer);

        void Write (byte[] buffer, int offset, int size);

        /// <summary>
        /// Stopwatch timestamp of the most recent data received, or zero if none was.
        /// </summary>
        long LastArrival { get; }

        ulong BytesRead { get; }

        ulong BytesWritten { get; }

        void ClearStats ();
    }

    /// <summary>
    /// A byte stream whose sending side can be closed while its receiving side stays open.
    /// </summary>
    public interface IHalfClosableStream
    {
        /// <summary>
        /// Stop sending, once everything written so far has been sent.
        /// </summary>
        void HalfClose ();
    }

    /// <summary>
    /// A byte stream that reads from the transport on a thread of its own.
    /// </summary>
    public interface IReaderThreadStream
    {
        /// <summary>
        /// Run on the reader thread whenever data has been received.
        /// </summary>
        Action Received { set; }
    }
}
