using KRPC.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace KRPC.Server
{
    /// <summary>
    /// Byte stream over a <see cref="NetworkStream"/>, performing socket I/O on
    /// two background threads. The reader thread keeps the receive buffer drained
    /// while a request is being processed, and the writer thread sends completed
    /// responses without making the game wait for a blocking write.
    /// </summary>
    sealed class SocketStream : IByteStream, IHalfClosableStream, IReaderThreadStream
    {
        // Chunk size used when reading from the socket.
        const int ChunkSize = 64 * 1024;

        // Largest block of buffered responses the server allows to be unsent.
        // A client that keeps requesting without reading the responses accumulates
        // buffered data until writes to it fail.
        internal const long MaxUnsentBytes = 16 * 1024 * 1024;

        // Largest block of requests the server allows to buffer unread. Reading
        // stops once this many bytes are waiting, and resumes as Read drains them.
        internal const long MaxUnreadBytes = 1 * 1024 * 1024;

        // Writes up to this size go straight to the socket from the calling thread.
        // Anything larger, or anything arriving while earlier data is still queued,
        // stays ordered behind the queue and is written from the background thread.
        const int MaxDirectBytes = 4 * 1024;

        readonly NetworkStream stream;
        readonly Socket socket;

        // Read queue. The reader thread appends chunks and invokes the received handler;
        // Read drains them on the thread processing each request. Only the head
        // chunk may be partially consumed, which Read tracks with an offset.
        readonly object receivedLock = new object ();
        readonly Queue<byte[]> received = new Queue<byte[]> ();
        int receivedOffset;
        long receivedBytes;
        bool readEnded;

        // Write queue. Writes that cannot go straight to the socket are copied and
        // appended; the writer thread drains the queue in order, so data arrives at
        // the client in the order written.
        readonly object sendLock = new object ();
        readonly Queue<byte[]> unsent = new Queue<byte[]> ();
        long unsentBytes;
        bool halfCloseQueued;
        bool closed;
        ServerException writeError;

        long bytesRead;
        long bytesWritten;
        long lastArrival;
        volatile Action receivedHandler;

        public SocketStream (NetworkStream innerStream, Socket innerSocket)
        {
            stream = innerStream;
            socket = innerSocket;
            Start (ReadLoop, "read");
            Start (WriteLoop, "write");
        }

        static void Start (ThreadStart body, string role)
        {
            var thread = new Thread (body);
            thread.Name = "kRPC client " + role;
            thread.IsBackground = true;
            thread.Start ();
        }

        public bool Open {
            get {
                lock (receivedLock) {
                    // Stays open until buffered data is consumed, so the client can
                    // send a request and half-close the connection and still have it read.
                    if (closed)
                        return false;
                    // After a request and a half-close, readEnded is true but Open stays true
                    // until Read drains the last byte.
                    return !readEnded || receivedBytes > 0;
                }
            }
        }

        public bool DataAvailable {
            get { lock (receivedLock) { return receivedBytes > 0; } }
        }

        public int Read (byte [] buffer, int offset, int size)
        {
            int count = 0;
            lock (receivedLock) {
                while (count < size && received.Count > 0) {
                    var chunk = received.Peek ();
                    // Bounded by what the caller still wants and what is left of the head chunk.
                    // For example, size 10 against a 64-byte chunk at offset 60 copies 4, dequeues
                    // the chunk and continues with the next one.
                    int copy = Math.Min (size - count, chunk.Length - receivedOffset);
                    Array.Copy (chunk, receivedOffset, buffer, offset + count, copy);
                    count += copy;
                    receivedOffset += copy;
                    if (receivedOffset == chunk.Length) {
                        received.Dequeue ();
                        receivedOffset = 0;
                    }
                }
                receivedBytes -= count;
                // Draining frees room for the reader, which waits at the high water mark.
                if (count > 0)
                    Monitor.PulseAll (receivedLock);
            }
            return count;
        }

        public void Write (byte [] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException ("buffer");
            Write (buffer, 0, buffer.Length);
        }

        public void Write (byte [] buffer, int offset, int size)
        {
            if (size == 0)
                return;
            byte [] own = null;
            lock (sendLock) {
                if (writeError != null)
                    throw writeError;
                if (closed || halfCloseQueued)
                    throw new ClientDisconnectedException ();
                // Ordered behind anything the writer still owes the client.
                if (unsentBytes == 0 && size <= MaxDirectBytes && Writable ()) {
                    try {
                        stream.Write (buffer, offset, size);
                    } catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) {
                        writeError = new ServerException (e.Message);
                        throw writeError;
                    }
                    // Interlocked because the writer thread also adds to this counter and
                    // BytesWritten reads it from other threads.
                    Interlocked.Add (ref bytesWritten, size);
                    return;
                }
            }
            // Queued write: copy before the caller reuses the buffer.
            own = new byte [size];
            Array.Copy (buffer, offset, own, 0, size);
            // The lock was released while copying, so error, close and half-close are checked
            // again.
            lock (sendLock) {
                if (writeError != null)
                    throw writeError;
                if (closed || halfCloseQueued)
                    throw new ClientDisconnectedException ();
                // For example, with 16,770,000 bytes unsent, a 10,000-byte write fails because
                // 16,780,000 exceeds 16,777,216.
                if (unsentBytes + size > MaxUnsentBytes)
                    throw new ServerException ("The client left more than " + MaxUnsentBytes + " bytes unread");
                unsent.Enqueue (own);
                unsentBytes += size;
                Monitor.Pulse (sendLock);
            }
        }

        public Action Received {
            set { receivedHandler = value; }
        }

        /// <summary>
        /// Stopwatch timestamp of the most recent data received from this client.
        /// </summary>
        public long LastArrival {
            get { return Interlocked.Read (ref lastArrival); }
        }
        public ulong BytesRead {
            get { return (ulong)Interlocked.Read (ref bytesRead); }
        }
        public ulong BytesWritten {
            get { return (ulong)Interlocked.Read (ref bytesWritten); }
        }
        public void ClearStats ()
        {
            Interlocked.Exchange (ref bytesRead, 0);
            Interlocked.Exchange (ref bytesWritten, 0);
        }

        /// <summary>
        /// Only marks the queue: the writer thread sends the FIN after every earlier write is out,
        /// and further Writes throw.
        /// </summary>
        public void HalfClose ()
        {
            lock (sendLock) {
                if (closed)
                    throw new ClientDisconnectedException ();
                halfCloseQueued = true;
                Monitor.Pulse (sendLock);
            }
        }

        public void Close ()
        {
            // closed is set under both locks because Open reads it under receivedLock and the
            // write path reads it under sendLock. The pulses wake a reader waiting at the unread
            // limit and the waiting writer.
            lock (receivedLock) {
                lock (sendLock) {
                    closed = true;
                    Monitor.Pulse (sendLock);
                }
                Monitor.PulseAll (receivedLock);
            }
            // Closing after the locks are released ends a blocked socket read in the reader
            // thread. A queued half-close is done first, as the writer thread may not have done it
            // yet, and a socket closed under a blocked read without it is reset, not closed.
            if (halfCloseQueued)
                ShutdownSend ();
            stream.Close ();
            socket.Close ();
        }

        void ReadLoop ()
        {
            var chunk = new byte [ChunkSize];
            try {
                while (true) {
                    lock (receivedLock) {
                        // Stop reading once this many bytes are waiting unprocessed.
                        while (receivedBytes >= MaxUnreadBytes && !closed)
                            Monitor.Wait (receivedLock);
                        if (closed)
                            break;
                    }
                    // This read happens outside the lock so that Read and Open are not held up by
                    // a blocking socket read. Zero means the client closed its send side.
                    int count = stream.Read (chunk, 0, chunk.Length);
                    if (count <= 0)
                        break;
                    Interlocked.Exchange (ref lastArrival, System.Diagnostics.Stopwatch.GetTimestamp ());
                    // Copied because chunk is reused by the next read.
                    byte [] data = new byte [count];
                    Array.Copy (chunk, data, count);
                    lock (receivedLock) {
                        received.Enqueue (data);
                        receivedBytes += count;
                    }
                    Interlocked.Add (ref bytesRead, count);
                    // The handler is read once because it can be replaced or cleared between the
                    // check and the call. It runs on this thread, outside receivedLock.
                    var handler = receivedHandler;
                    if (handler != null)
                        handler ();
                    Arrivals.Set ();
                }
            } catch (IOException) {
                // The connection was closed or reset.
            } catch (ObjectDisposedException) {
                // We closed the stream.
            } catch (SocketException) {
                // The connection was reset.
            }
            lock (receivedLock) {
                // Set on any exit from the loop.
                readEnded = true;
            }
            Arrivals.Set ();
        }

        void WriteLoop ()
        {
            while (true) {
                byte [] buffer;
                lock (sendLock) {
                    while (!closed && unsent.Count == 0 && !halfCloseQueued)
                        Monitor.Wait (sendLock);
                    // A close discards anything still queued.
                    if (closed)
                        return;
                    // A queued half-close takes effect only once the queue is empty, so the FIN
                    // follows all data.
                    if (unsent.Count == 0) {
                        ShutdownSend ();
                        return;
                    }
                    // Taken under the lock and written outside it, so Write can keep queueing
                    // during a slow send.
                    buffer = Take ();
                }
                try {
                    stream.Write (buffer, 0, buffer.Length);
                } catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) {
                    // No Arrivals.Set here: this stream's reader wakes when Close
                    // shuts the socket.
                    lock (sendLock) {
                        // Stored so the next Write rethrows it. Queued data is left unsent.
                        writeError = new ServerException (e.Message);
                    }
                    return;
                }
                Interlocked.Add (ref bytesWritten, buffer.Length);
                lock (sendLock) {
                    unsentBytes -= buffer.Length;
                }
            }
        }

        // Removes all queued data as one buffer, so a burst of writes costs a
        // single socket write. Caller holds sendLock.
        byte [] Take ()
        {
            if (unsent.Count == 1)
                return unsent.Dequeue ();
            // Here unsentBytes equals the sum of the queued chunks, because the previous buffer
            // was subtracted before this call. For example, chunks of 100 and 200 bytes become one
            // 300-byte buffer.
            var combined = new byte [unsentBytes];
            int offset = 0;
            while (unsent.Count > 0) {
                var chunk = unsent.Dequeue ();
                Array.Copy (chunk, 0, combined, offset, chunk.Length);
                offset += chunk.Length;
            }
            return combined;
        }

        // Whether the socket can take a write without blocking the caller.
        bool Writable ()
        {
            try {
                // A zero timeout makes Poll return at once. Errors count as not writable, so the
                // data goes through the queue.
                return socket.Poll (0, SelectMode.SelectWrite);
            } catch (SocketException) {
                return false;
            } catch (ObjectDisposedException) {
                return false;
            }
        }

        // Sends the client a FIN once queued writes are out, without closing the
        // read side.
        void ShutdownSend ()
        {
            try {
                // Only sending is shut down, so the read loop keeps receiving until the client
                // closes too.
                socket.Shutdown (SocketShutdown.Send);
            } catch (SocketException) {
                // The socket was closed.
            } catch (ObjectDisposedException) {
            }
        }
    }
}
