/*
 * Serves raw bytes over one serial port, presenting the other end of the line as a single client.
 * Start opens the port and hooks DataReceived, which runs on a port thread and stamps arrival
 * times on the current client's stream. Update, called each game update, announces the client once
 * and replaces a closed client with a fresh ByteClient on the same open port. Byte counts of
 * replaced clients are added to running totals, so server-wide counts survive replacement. Closing
 * a ByteClient only marks its stream closed and drops unread input; the port itself closes only in
 * Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using KRPC.Utils;

namespace KRPC.Server.SerialIO
{
    /// <summary>
    /// A byte server over a serial port. While the port is open it has one client, the other end
    /// of the line; a client that is closed is replaced by a new one on the next update.
    /// </summary>
    public sealed class ByteServer : IServer<IByteStream>
    {
        readonly string portName;
        readonly int baudRate;
        SerialPort port;
        /// <summary>
        /// Volatile because the DataReceived handler reads it on a port thread while Update and
        /// Stop replace it.
        /// </summary>
        volatile ByteClient client;
        /// <summary>
        /// True between raising OnClientConnected for the current client and raising
        /// OnClientDisconnected for it; Clients lists the client only while this is true.
        /// </summary>
        bool announced;
        /// <summary>
        /// Counts from clients already replaced or stopped, kept so BytesRead and BytesWritten keep
        /// growing across replacement.
        /// </summary>
        ulong closedBytesRead;
        ulong closedBytesWritten;

        public ByteServer (string serialPortName, int serialBaudRate)
        {
            portName = serialPortName;
            baudRate = serialBaudRate;
        }

        public event EventHandler OnStarted;

        public event EventHandler OnStopped;

        public event EventHandler<ClientConnectedEventArgs<IByteStream>> OnClientConnected;

        public event EventHandler<ClientDisconnectedEventArgs<IByteStream>> OnClientDisconnected;

        /// <summary>
        /// Opens the port. Throws <see cref="ServerException"/> if it cannot be opened.
        /// </summary>
        public void Start ()
        {
            // Starting a running server does nothing.
            if (port != null)
                return;
            var serial = new SerialPort (portName, baudRate);
            // A write the other end does not take fails rather than holding up the game.
            serial.WriteTimeout = 1000;
            // On failure the unopened port is disposed, and callers see only a ServerException.
            try {
                serial.Open ();
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException) {
                serial.Dispose ();
                throw new ServerException ("Failed to open the serial port " + portName + ": " + e.Message, e);
            }
            // The handler reads client once into a local, so a concurrent replacement or Stop
            // cannot null it between the check and the use.
            serial.DataReceived += (sender, e) => {
                var current = client;
                if (current != null)
                    current.SerialStream.Arrived ();
                Arrivals.Set ();
            };
            port = serial;
            client = new ByteClient (port);
            // The client is announced by the first Update, not by Start.
            announced = false;
            Logger.WriteLine ("SerialIO: opened " + portName + " at " + baudRate + " baud", Logger.Severity.Debug);
            EventHandlerExtensions.Invoke (OnStarted, this);
        }

        public void Stop ()
        {
            if (port == null)
                return;
            // Adds the client's counts and closes its stream while the port is still open. After
            // client is nulled, a late DataReceived callback finds no client and only sets
            // Arrivals.
            Disconnect ();
            port.Close ();
            port = null;
            client = null;
            Logger.WriteLine ("SerialIO: closed " + portName, Logger.Severity.Debug);
            EventHandlerExtensions.Invoke (OnStopped, this);
        }

        /// <summary>
        /// Announces the client of the port, and replaces a client that has been closed.
        /// </summary>
        public void Update ()
        {
            if (port == null)
                return;
            // A closed client is replaced only after it was announced; Disconnect clears
            // announced, so the block below announces the new client in the same call, giving both
            // events in one Update.
            if (announced && !client.Connected) {
                Disconnect ();
                client = new ByteClient (port);
            }
            if (!announced) {
                announced = true;
                EventHandlerExtensions.Invoke (OnClientConnected, this, new ClientConnectedEventArgs<IByteStream> (client));
            }
        }

        void Disconnect ()
        {
            // Counts are added before the client goes; e.g. 100 bytes read by the old client plus
            // 20 by its replacement makes BytesRead 120.
            closedBytesRead += client.Stream.BytesRead;
            closedBytesWritten += client.Stream.BytesWritten;
            client.Close ();
            // Stop may reach here with a client that was never announced, and then no disconnect
            // event is raised.
            if (announced) {
                announced = false;
                EventHandlerExtensions.Invoke (OnClientDisconnected, this, new ClientDisconnectedEventArgs<IByteStream> (client));
            }
        }

        /// <summary>
        /// The name of the serial port.
        /// </summary>
        public string Address {
            get { return portName; }
        }

        public string Info {
            get { return "Port = " + portName + "\nBaud rate = " + baudRate; }
        }

        public bool Running {
            get { return port != null; }
        }

        /// <summary>
        /// An iterator, so it reflects the state at enumeration time and yields at most one client.
        /// </summary>
        public IEnumerable<IClient<IByteStream>> Clients {
            get {
                if (announced)
                    yield return client;
            }
        }

        public ulong BytesRead {
            get { return closedBytesRead + (client != null ? client.Stream.BytesRead : 0); }
        }

        public ulong BytesWritten {
            get { return closedBytesWritten + (client != null ? client.Stream.BytesWritten : 0); }
        }

        /// <summary>
        /// Resets both the totals of past clients and the current client's own counts.
        /// </summary>
        public void ClearStats ()
        {
            closedBytesRead = 0;
            closedBytesWritten = 0;
            if (client != null)
                client.Stream.ClearStats ();
        }
    }

    /// <summary>
    /// The other end of a serial line.
    /// </summary>
    sealed class ByteClient : IClient<IByteStream>
    {
        readonly SerialPort port;

        /// <summary>
        /// Each client gets its own ByteStream over the shared port, so the closed flag belongs to
        /// the client and the port outlives it.
        /// </summary>
        public ByteClient (SerialPort serialPort)
        {
            port = serialPort;
            Guid = Guid.NewGuid ();
            SerialStream = new ByteStream (serialPort);
        }

        internal ByteStream SerialStream { get; private set; }

        public string Name {
            get { return port.PortName; }
        }

        public Guid Guid { get; private set; }

        public string Address {
            get { return port.PortName; }
        }

        public IByteStream Stream {
            get { return SerialStream; }
        }

        /// <summary>
        /// False once this client's stream is closed, even though the port is still open for its
        /// replacement.
        /// </summary>
        public bool Connected {
            get { return !SerialStream.Closed && port.IsOpen; }
        }

        /// <summary>
        /// Stops using the port for this client; the port stays open.
        /// </summary>
        public void Close ()
        {
            SerialStream.Close ();
        }

        public bool Equals (IClient<IByteStream> other)
        {
            return ReferenceEquals (this, other);
        }
    }

    /// <summary>
    /// The bytes to and from a serial port.
    /// </summary>
    sealed class ByteStream : IByteStream
    {
        readonly SerialPort port;
        volatile bool closed;
        /// <summary>
        /// Stopwatch timestamp of the latest arrival, written from the port thread, hence
        /// Interlocked for 64-bit atomicity.
        /// </summary>
        long lastArrival;
        /// <summary>
        /// Timestamp of the last read that returned bytes, used to tell whether an arrival was
        /// signalled since.
        /// </summary>
        long lastRead;
        ulong bytesRead;
        ulong bytesWritten;

        public ByteStream (SerialPort serialPort)
        {
            port = serialPort;
        }

        public bool Closed {
            get { return closed; }
        }

        /// <summary>
        /// Data has arrived at the port.
        /// </summary>
        public void Arrived ()
        {
            System.Threading.Interlocked.Exchange (ref lastArrival, System.Diagnostics.Stopwatch.GetTimestamp ());
        }

        public bool DataAvailable {
            get {
                try {
                    // The closed check comes first, so a closed stream reports no data even if
                    // bytes wait; port errors read as no data.
                    return !closed && port.IsOpen && port.BytesToRead > 0;
                } catch (Exception e) when (e is IOException || e is InvalidOperationException) {
                    return false;
                }
            }
        }

        public int Read (byte[] buffer, int offset, int size)
        {
            if (closed)
                throw new ClientDisconnectedException ();
            int count;
            try {
                // Reads at most what is buffered so the call never waits; e.g. size 64 with 10
                // bytes buffered asks for 10, and nothing buffered returns 0.
                count = Math.Min (size, port.BytesToRead);
                if (count > 0)
                    count = port.Read (buffer, offset, count);
            } catch (Exception e) when (e is IOException || e is InvalidOperationException || e is TimeoutException) {
                throw new ServerException (e.Message, e);
            }
            if (count > 0) {
                // E.g. lastRead 500 and lastArrival 400 when bytes are read at 700 sets
                // lastArrival to 700, so LastArrival is never older than data already read.
                var now = System.Diagnostics.Stopwatch.GetTimestamp ();
                // Data read before its arrival was signalled arrived now.
                if (LastArrival <= lastRead)
                    System.Threading.Interlocked.Exchange (ref lastArrival, now);
                lastRead = now;
                bytesRead += (ulong)count;
            }
            return count;
        }

        public void Write (byte[] buffer)
        {
            Write (buffer, 0, buffer.Length);
        }

        public void Write (byte[] buffer, int offset, int size)
        {
            if (closed)
                throw new ClientDisconnectedException ();
            try {
                // A write the other end does not take within WriteTimeout throws TimeoutException,
                // surfaced as ServerException; bytesWritten grows only after a write succeeds.
                port.Write (buffer, offset, size);
            } catch (Exception e) when (e is IOException || e is InvalidOperationException || e is TimeoutException) {
                throw new ServerException (e.Message, e);
            }
            bytesWritten += (ulong)size;
        }

        public long LastArrival {
            get { return System.Threading.Interlocked.Read (ref lastArrival); }
        }

        public ulong BytesRead {
            get { return bytesRead; }
        }

        public ulong BytesWritten {
            get { return bytesWritten; }
        }

        public void ClearStats ()
        {
            bytesRead = 0;
            bytesWritten = 0;
        }

        /// <summary>
        /// Drops what has arrived and not been read, and stops reading and writing.
        /// </summary>
        public void Close ()
        {
            // Port errors while discarding are ignored, so Close does not throw on a failed port.
            closed = true;
            try {
                if (port.IsOpen)
                    port.DiscardInBuffer ();
            } catch (Exception e) when (e is IOException || e is InvalidOperationException) {
            }
        }
    }
}
