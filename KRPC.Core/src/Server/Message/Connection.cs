using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using KRPC.Schema.KRPC;
using KRPC.Server.ProtocolBuffers;
using KRPC.Service.Messages;
using KRPC.Utils;
using Request = KRPC.Service.Messages.Request;
using Response = KRPC.Service.Messages.Response;
using StreamUpdate = KRPC.Service.Messages.StreamUpdate;
using Google.Protobuf;

namespace KRPC.Server.Message
{
    /// <summary>
    /// A bidirectional network connection to a client, that
    /// sends and receives messages over a single
    /// <see cref="IByteStream"/>.
    /// </summary>
    abstract class Connection
    {
        const int BUFFER_INITIAL_SIZE = 1<<16;
        /// <summary>
        /// For example, a full 65536-byte buffer grows to 65536 + 1048576 = 1114112 bytes.
        /// </summary>
        const int BUFFER_INCREASE_SIZE = 1<<(16+4); // 1MB
        /// <summary>
        /// Measured from construction, when handshakeTimer starts; it applies only while
        /// TimesHandshake is true.
        /// </summary>
        const double HANDSHAKE_TIMEOUT = 3f; // Seconds

        // The bound on requests read ahead of the game thread, and the
        // transport bytes read ahead in one go, at most.
        internal const int InboxDepth = 16;
        /// <summary>
        /// This equals the initial buffer size, so ReadAvailable with this limit stops once the
        /// buffer is full and never grows it; larger messages are completed by Receive.
        /// </summary>
        const int ReadAheadBytes = BUFFER_INITIAL_SIZE;
        // Encoded bytes held back before they are sent, at most.
        const int MaxHeldBackBytes = 1 << 16;
        /// <summary>
        /// How long Drain keeps discarding client data after EndWith before the connection is
        /// closed anyway.
        /// </summary>
        const double CLOSING_TIMEOUT = 1f; // Seconds

        readonly Server server;
        /// <summary>
        /// The state moves Handshake, Pending, Session, Closing, Closed; a connection that does not
        /// end by closing goes back to Handshake instead.
        /// </summary>
        State state = State.Handshake;

        // The buffer of bytes received from the client, and how much
        // space is used in it.
        byte[] buffer = new byte[BUFFER_INITIAL_SIZE];
        /// <summary>
        /// The undecoded bytes always start at index 0, since Consume shifts the rest down.
        /// </summary>
        int bufferSize;

        // The client of the current (or pending) session.
        Client session;

        // What has been read ahead, but is not a request: a message,
        // a failure to parse a message, or a failure of the transport.
        Schema.KRPC.Message heldMessage;
        /// <summary>
        /// While any held field is set, read-ahead stops; Poll acts on a held failure first, then a
        /// parse error, then a message.
        /// </summary>
        MalformedRequestException heldError;
        ServerException heldFailure;

        /// <summary>
        /// The client of the connection.
        /// </summary>
        public IClient<IByteStream> Client {
            get; private set;
        }

        /// <summary>
        /// How the client of this connection is logged.
        /// </summary>
        protected string Label {
            // Once a session is requested, logs name the session's client rather than the
            // transport client.
            get { return session != null ? ClientLabel.Label(session) : ClientLabel.Label (Client); }
        }

        /// <summary>
        /// The underlying transport stream.
        /// </summary>
        protected IByteStream Stream {
            get { return Client.Stream; }
        }

        /// <summary>
        /// The transport stream actual writes are targeted at.
        /// </summary>
        /// <remarks>
        /// Encoded messages are accumulated without hitting the transport, so as to be
        /// sent at once. No other writes to the transport are made while the accumulated
        /// messages are sent.
        /// </remarks>
        protected System.IO.Stream Output { get; private set; }

        /// <summary>
        /// Guards access to the transport stream.
        /// </summary>
        /// <remarks>
        /// Writes to the transport may happen from the connection's reader thread.
        /// </remarks>
        protected object OutputLock {
            get { return outputLock; }
        }

        /// <summary>
        /// Send the messages that have been encoded so far, in one write.
        /// </summary>
        protected void SendOutput ()
        {
            // The lock is held for the whole write, so OutputStream.Write cannot append to unsent
            // while it is being sent or cleared.
            lock (outputLock) {
                if (unsent.Length == 0)
                    return;
                try {
                    // GetBuffer gives the backing array without a copy; only the first Length
                    // bytes are valid.
                    Stream.Write (unsent.GetBuffer (), 0, (int)unsent.Length);
                } finally {
                    // Discard the messages even when the write failed,
                    // as they have been sent (or parts of them already).
                    unsent.SetLength (0);
                }
            }
        }

        /// <summary>
        /// The client of the current session; null while there is no
        /// established session.
        /// </summary>
        public Client Session {
            get {
                // A pending session, awaiting approval, is not reported here, even though session
                // is already set.
                return state == State.Session ? session : null;
            }
        }

        /// <summary>
        /// Whether the given client is the one of the current session.
        /// </summary>
        public bool IsCurrent (Client client)
        {
            // This is also true for a pending session; with no session, a null client matches.
            return client == session;
        }

        /// <summary>
        /// Read one message from the given bytes of the buffer.
        /// Returns the index of the start of the data that has not been used,
        /// and the message if one has been read; the bytes that are not used
        /// are kept for the next read.
        /// </summary>
        /// <param name="length">The bytes available in the buffer.</param>
        protected abstract int Read (ref KRPC.Schema.KRPC.Message message, byte[] data, int offset, int length);

        /// <summary>
        /// Send a message to the client.
        /// See <see cref="Output"/>.
        /// </summary>
        protected abstract void Write (Google.Protobuf.IMessage message);

        /// <summary>
        /// Signal that no more bytes will be written to the transport.
        /// </summary>
        protected abstract void HalfClose ();

        /// <summary>
        /// Start reading data the client then discards, for a connection that
        /// is being closed and not reused: return the length of the data that
        /// has not been discarded, and sets <c>closed</c> when nothing is
        /// expected after the discarded data.
        /// </summary>
        protected virtual int Discard (byte[] data, int length, out bool closed)
        {
            // Drain passes the returned count to Consume, so returning length drops every buffered
            // byte; closed stays false, leaving the end to the transport or the closing timeout.
            closed = false;
            return length;
        }

        /// <summary>
        /// Whether no more messages are accepted from the client.
        /// </summary>
        protected virtual bool WriteClosed {
            get { return false; }
        }

        /// <summary>
        /// Whether a message the client has started sending cannot be resumed.
        /// </summary>
        protected virtual bool PartialMessage {
            get { return false; }
        }

        /// <summary>
        /// How long a transfer may stall for.
        /// </summary>
        protected virtual double StallTimeout {
            get { return server.StallTimeout; }
        }

        /// <summary>
        /// Whether the transfer of a handshake message times out.
        /// </summary>
        protected virtual bool TimesHandshake {
            get { return true; }
        }

        /// <summary>
        /// Whether the connection ends by closing, instead of ending a session
        /// and starting another one.
        /// </summary>
        protected virtual bool EndsByClosing {
            get { return true; }
        }

        #region Subclass helpers

        Stopwatch handshakeTimer = Stopwatch.StartNew();
        /// <summary>
        /// This timer is not started until data first arrives, so a client that has sent nothing
        /// cannot stall; the handshake timeout covers that case.
        /// </summary>
        Stopwatch stallTimer = new Stopwatch ();
        readonly Stopwatch closingTimer = new Stopwatch ();

        #endregion

        readonly MessageEnvelope envelope = new MessageEnvelope ();
        readonly StreamUpdateMessage streamUpdate = new StreamUpdateMessage ();

        /// <summary>
        /// Filled under receiveLock by either thread and emptied by TakeRequest; being a concurrent
        /// queue, Poll can check it without the lock.
        /// </summary>
        readonly ConcurrentQueue<Request> inbox = new ConcurrentQueue<Request> ();
        /// <summary>
        /// Serialises every change to state, buffer and the held fields between the game thread and
        /// the transport's reader thread.
        /// </summary>
        readonly object receiveLock = new object ();

        /// <summary>
        /// Encoded messages, that are sent to the client in one write.
        /// </summary>
        readonly MemoryStream unsent = new MemoryStream ();
        readonly object outputLock = new object ();

        protected Connection (Server messageServer, IClient<IByteStream> client)
        {
            server = messageServer;
            Client = client;
            // Subclasses encode into Output, which appends to unsent; the bytes wait there for
            // SendOutput.
            Output = new OutputStream (this);
            // Only a transport with its own reader thread gets read-ahead off the game thread;
            // with other transports, data is read only from Update and Poll.
            var readerStream = client.Stream as IReaderThreadStream;
            if (readerStream != null)
                readerStream.Received = ReadAheadOnReader;
        }

        /// <summary>
        /// Update the connection. Run by the game thread, it may act on a
        /// handshake, read whatever transport data has arrived, approve a
        /// connection with the listeners, or drain the connection.
        /// </summary>
        public void Update ()
        {
            // The steps run in order within one call, so a connection can go from Handshake
            // through Pending into Session, or from a refusal into Closing and Closed, in a single
            // update.
            lock (receiveLock) {
                if (state == State.Handshake)
                    ReceiveHandshake ();
                if (state == State.Pending || state == State.Session)
                    ReadAhead ();
                // The connection stays Pending while the listeners neither allow nor deny, and it
                // is asked again on every update.
                if (state == State.Pending)
                    RequestApproval ();
                if (state == State.Closing)
                    Drain ();
            }
        }

        /// <summary>
        /// Whether the connection is being drained of data it is not expected to read.
        /// </summary>
        public bool Draining {
            get { return state == State.Closing; }
        }

        /// <summary>
        /// End the draining of the client's data. The server calls this when a client has
        /// sent its termination, or has gone way too far.
        /// </summary>
        public void EndDrain ()
        {
            lock (receiveLock) {
                if (state == State.Closing)
                    CloseNow ();
            }
        }

        /// <summary>
        /// The client has disconnected without saying so.
        /// </summary>
        /// <remarks>
        /// Rather than dropping whatever has been read already, the logged reason is
        /// the latest disconnect message the client sent, if it sent one.
        /// </remarks>
        public void Disconnected ()
        {
            lock (receiveLock) {
                if (state == State.Session) {
                    var buffered = BufferedDisconnect ();
                    if (buffered != null)
                        LogDisconnect (buffered);
                    else
                        Logger.WriteLine ("Client " + ClientLabel.Label (session) + " disconnected with no disconnect message", Logger.Severity.Warning);
                }
                // Runs after BufferedDisconnect, since EndSession clears heldMessage, which may
                // hold the client's disconnect.
                EndSession ();
                // Set to Closed without calling Client.Close.
                state = State.Closed;
            }
        }

        /// <summary>
        /// End the session because the server is stopping, telling the client why.
        /// </summary>
        /// <remarks>
        /// A connection of one session is closed, or left to the pending termination
        /// from the other end; a connection that can serve another session is left
        /// alone, as its session is ended by the server stopping.
        /// </remarks>
        public void Stop ()
        {
            lock (receiveLock) {
                if (state == State.Closing || state == State.Closed)
                    return;
                EndWith (DisconnectMessage (Schema.KRPC.Disconnect.Types.Reason.ServerStopped, "The server stopped"));
                // EndWith returns such a connection to Handshake; it is set to Closed here so that
                // no new session starts after the stop.
                if (!EndsByClosing)
                    state = State.Closed;
            }
        }

        /// <summary>
        /// Whether a request from the given client is available, reading the
        /// client's data if needed.
        /// </summary>
        /// <remarks>
        /// Called from the game thread, so as to run queued requests while no data has
        /// to be read. The answer is exactly whether <see cref="TakeRequest"/> would not
        /// throw; when there is neither data nor a request, the game thread may wait for
        /// more data from the client, instead of spinning.
        /// </remarks>
        public bool Poll (Client client)
        {
            if (state != State.Session || client != session)
                return false;
            // A request is taken from here, never from the reader thread, so that
            // requests take effect on the game thread, where the calls are made.
            if (!inbox.IsEmpty)
                return true;
            lock (receiveLock) {
                // Checked again under the lock, as the reader thread may have enqueued a request
                // while this thread waited.
                if (!inbox.IsEmpty)
                    return true;
                // The loop repeats only after skipping a message of unknown kind; every other case
                // returns.
                while (true) {
                    // A failure that happened while reading ahead.
                    if (heldFailure != null) {
                        var failure = heldFailure;
                        heldFailure = null;
                        Logger.WriteLine ("Client " + ClientLabel.Label (client) + " disconnected: " + failure.Message, Logger.Severity.Warning);
                        // When WriteClosed holds, the session is ended through EndWith with no
                        // last message; otherwise the connection is closed at once.
                        if (WriteClosed)
                            EndWith (null);
                        else
                            CloseNow ();
                        return false;
                    }
                    // A failure to parse a message that happened while reading ahead.
                    if (heldError != null) {
                        var error = heldError;
                        heldError = null;
                        End (Schema.KRPC.Disconnect.Types.Reason.MalformedMessage, "Failed to parse a message: " + error.Message);
                        return false;
                    }
                    // A message that has already been parsed (may be a disconnect).
                    Schema.KRPC.Message message;
                    bool stalled = false;
                    if (heldMessage != null) {
                        message = heldMessage;
                        heldMessage = null;
                    } else {
                        try {
                            // Receive reads with no size limit, so a request bigger than the
                            // read-ahead limit is completed here.
                            message = Receive (out stalled);
                        } catch (MalformedRequestException e) {
                            End (Schema.KRPC.Disconnect.Types.Reason.MalformedMessage, "Failed to parse a message: " + e.Message);
                            return false;
                        } catch (ServerException e) {
                            Logger.WriteLine ("Client " + ClientLabel.Label (client) + " disconnected: " + e.Message, Logger.Severity.Warning);
                            if (WriteClosed)
                                EndWith (null);
                            else
                                CloseNow ();
                            return false;
                        }
                        // Null with no stall just means incomplete data: there is no request for
                        // now, and the connection stays as it is.
                        if (message == null) {
                            if (stalled)
                                End (Schema.KRPC.Disconnect.Types.Reason.Timeout, "A message stalled for more than " + StallTimeout + " seconds");
                            return false;
                        }
                    }
                    switch (message.ContentCase) {
                    case KRPC.Schema.KRPC.Message.ContentOneofCase.Request:
                        // Enqueued rather than returned, so TakeRequest dequeues it behind the
                        // requests already read ahead.
                        Enqueue (message);
                        return true;
                    case KRPC.Schema.KRPC.Message.ContentOneofCase.Disconnect:
                        ReceivedDisconnect (message.Disconnect);
                        return false;
                    case KRPC.Schema.KRPC.Message.ContentOneofCase.ConnectionRequest:
                        // A transport with no way of closing a session: a new
                        // connection that may take over it. The connection carries
                        // one session, so this is handled as ending the session and
                        // starting another one.
                        Logger.WriteLine ("Client " + ClientLabel.Label (client) + " reconnected", Logger.Severity.Info);
                        // Must come before HandleConnectionMessage, which sets a new session that
                        // EndSession would otherwise clear.
                        EndSession ();
                        HandleConnectionMessage (message);
                        return false;
                    case KRPC.Schema.KRPC.Message.ContentOneofCase.None:
                        // A message of a kind this version does not know: the client
                        // is out of sync with the server, but the message is skippable.
                        Logger.WriteLine ("Skipped a message of an unknown kind from client " + ClientLabel.Label (client), Logger.Severity.Debug);
                        // This leaves the switch, not the loop, so the next message is read.
                        break;
                    default:
                        End (Schema.KRPC.Disconnect.Types.Reason.ProtocolError, "Unexpected " + message.ContentCase + " message from the client");
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Add a request the client sent to the inbox: decode bytes are kept,
        /// the parts that would touch game state are decoded when it is run.
        /// </summary>
        void Enqueue (KRPC.Schema.KRPC.Message message)
        {
            var request = message.Request.ToMessageOffGameThread ();
            // This is the arrival time of the latest transport read, so requests decoded from one
            // read share it.
            request.Arrived = lastArrival;
            inbox.Enqueue (request);
        }

        /// <summary>
        /// Take a request the client sent.
        /// </summary>
        public Request TakeRequest (Client client)
        {
            if (!Poll (client))
                throw new NoRequestException ();
            Request request;
            inbox.TryDequeue (out request);
            // The parts that touch game state are decoded here, on the game thread.
            request.DecodeRemaining ();
            return request;
        }

        /// <summary>
        /// Send a response to the client.
        /// </summary>
        public void Write (Client client, Response response)
        {
            if (state != State.Session || client != session)
                return;
            // A response with no requests after it goes out at once; otherwise
            // it is held back, to be sent together with the responses after it.
            TryWrite (envelope.Set (Schema.KRPC.Message.ResponseFieldNumber, response.ToProtobufMessage ()), !inbox.IsEmpty);
        }

        /// <summary>
        /// Send a stream update to the client. Called from the game thread.
        /// </summary>
        public void Write (Client client, StreamUpdate update)
        {
            if (state != State.Session || client != session)
                return;
            // streamUpdate is one instance reused for every update; EndSession clears it.
            streamUpdate.Set (update);
            TryWrite (envelope.Set (Schema.KRPC.Message.StreamUpdateFieldNumber, streamUpdate), false);
        }

        /// <summary>
        /// A stream has been removed from the updates sent to the client.
        /// </summary>
        public void StreamRemoved (ulong id)
        {
            // There is no session check: the removal is recorded in any state and cleared by the
            // next EndSession.
            streamUpdate.Removed (id);
        }

        /// <summary>
        /// Disconnect the client.
        /// </summary>
        public void Disconnect (Client client, DisconnectReason reason, string message)
        {
            lock (receiveLock) {
                if (state != State.Session || client != session)
                    return;
                End ((Schema.KRPC.Disconnect.Types.Reason)reason, message);
            }
        }

        /// <summary>
        /// Close the connection, if the given client is the one of the
        /// current session.
        /// </summary>
        public void Close (Client client)
        {
            lock (receiveLock) {
                // There is no state check, so this also closes a pending or ending connection
                // whose session client matches.
                if (client != session)
                    return;
                CloseNow ();
            }
        }

        #region Handshake

        void ReceiveHandshake ()
        {
            Schema.KRPC.Message message;
            bool stalled;
            try {
                message = Receive (out stalled);
            } catch (MalformedRequestException e) {
                Refuse (ConnectionResponse.Types.Status.MalformedMessage, "Failed to parse the connection request: " + e.Message);
                return;
            } catch (ClientDisconnectedException) {
                // The client went away before its handshake.
                EndWith (null);
                return;
            } catch (ServerException e) {
                Logger.WriteLine ("Connection from " + Label + " failed: " + e.Message, Logger.Severity.Warning);
                CloseNow ();
                return;
            }
            // A complete message is handled even past the handshake timeout; the timeout applies
            // only while nothing complete has arrived.
            if (message != null)
                HandleConnectionMessage (message);
            else if (TimesHandshake && handshakeTimer.ElapsedSeconds () > HANDSHAKE_TIMEOUT)
                Refuse (ConnectionResponse.Types.Status.Timeout, "No connection request received within " + HANDSHAKE_TIMEOUT + " seconds");
            else if (stalled)
                Refuse (ConnectionResponse.Types.Status.Timeout, "The connection request stalled for more than " + StallTimeout + " seconds");
        }

        void HandleConnectionMessage (Schema.KRPC.Message message)
        {
            if (message.ContentCase == Schema.KRPC.Message.ContentOneofCase.Disconnect) {
                // The client ended the connection before its handshake.
                Logger.WriteLine ("Connection from " + Label + " ended before its handshake", Logger.Severity.Debug);
                // A connection that can serve another session stays in Handshake, waiting for the
                // next connection request.
                if (EndsByClosing)
                    CloseNow ();
            } else if (message.ContentCase != Schema.KRPC.Message.ContentOneofCase.ConnectionRequest) {
                Refuse (ConnectionResponse.Types.Status.MalformedMessage, "Expected a connection request");
            } else {
                var request = message.ConnectionRequest;
                if (!ProtocolVersion.IsSupported (request.ProtocolVersion)) {
                    Refuse (ConnectionResponse.Types.Status.WrongProtocolVersion, ProtocolVersion.UnsupportedMessage (request.ProtocolVersion));
                } else {
                    // The session exists from here, but it is reported to the server only once
                    // approved.
                    session = new Client (request.ClientName, this);
                    state = State.Pending;
                    if (Logger.ShouldLog (Logger.Severity.Debug))
                        Logger.WriteLine ("Connection from " + ClientLabel.Label (Client) + " requested a session, as client " + ClientLabel.Label (session) + " ('" + session.Name + "')", Logger.Severity.Debug);
                }
            }
        }

        #endregion

        #region Reading

        /// <summary>
        /// Read what the client has sent, so that its requests are handled as they come,
        /// rather than only when the server updates the clients. Called from the game
        /// thread.
        /// </summary>
        void ReadAhead ()
        {
            // Read-ahead pauses while the inbox is full or anything is held, so held items are
            // acted on before later data is parsed.
            if (!(inbox.Count < InboxDepth && heldMessage == null && heldError == null) || heldFailure != null)
                return;
            try {
                // In Pending, bytes are only buffered; they are parsed once the session is
                // approved.
                ReadAvailable (ReadAheadBytes);
                if (state == State.Session)
                    ParseAhead ();
            } catch (MalformedRequestException e) {
                // A parse error here comes from ReadAvailable, since ParseAhead records its own in
                // heldError.
                if (state == State.Session)
                    End (Schema.KRPC.Disconnect.Types.Reason.MalformedMessage, "Failed to parse a message: " + e.Message);
                else
                    Refuse (ConnectionResponse.Types.Status.MalformedMessage, "Failed to parse a message: " + e.Message);
            } catch (ServerException e) {
                Logger.WriteLine ("Connection from " + Label + " failed: " + e.Message, Logger.Severity.Warning);
                CloseNow ();
            }
        }

        /// <summary>
        /// Read the requests the client has already sent, from the transport's own
        /// reader thread, so they are available when the game thread polls for them.
        /// </summary>
        void ReadAheadOnReader ()
        {
            lock (receiveLock) {
                // Unlike ReadAhead, this runs only in Session; the handshake and approval are left
                // to the game thread.
                if (!(state == State.Session && inbox.Count < InboxDepth && heldMessage == null && heldError == null) || heldFailure != null)
                    return;
                try {
                    ReadAvailable (ReadAheadBytes);
                    ParseAhead ();
                } catch (MalformedRequestException e) {
                    // Failures are only recorded here, not acted on, so the session is always
                    // ended or closed on the game thread, in Poll.
                    heldError = e;
                } catch (ServerException e) {
                    heldFailure = e;
                } catch (System.Exception e) {
                    // Catches everything, so no exception escapes into the transport's reader
                    // thread.
                    heldFailure = new ServerException (e.Message);
                }
            }
        }

        /// <summary>
        /// Parse the data that has been read ahead: requests go to the inbox,
        /// other messages are held back until a request is asked for them; the
        /// parsing stops on a failure, recorded as held back itself.
        /// </summary>
        void ParseAhead ()
        {
            // Stops at 16 queued requests, leaving the rest in the buffer.
            while (inbox.Count < InboxDepth) {
                Schema.KRPC.Message message;
                try {
                    message = Decode ();
                } catch (MalformedRequestException e) {
                    heldError = e;
                    return;
                }
                if (message == null)
                    return;
                if (message.ContentCase == KRPC.Schema.KRPC.Message.ContentOneofCase.Request)
                    Enqueue (message);
                else if (message.ContentCase != Schema.KRPC.Message.ContentOneofCase.None) {
                    // Held rather than handled, so it takes effect only after the requests queued
                    // ahead of it; parsing stops here so later messages keep their order.
                    heldMessage = message;
                    return;
                }
            }
        }

        #endregion

        void RequestApproval ()
        {
            var e = new ClientRequestingConnectionEventArgs<IMessageStream> (session);
            server.RequestingConnection (e);
            if (e.Request.ShouldAllow) {
                var response = new ConnectionResponse ();
                response.Status = ConnectionResponse.Types.Status.Ok;
                response.ProtocolVersion = ProtocolVersion.Current;
                response.ClientIdentifier = Google.Protobuf.ByteString.CopyFrom (session.Guid.ToByteArray ());
                // If the response cannot be written, TryWrite has already closed the connection,
                // so the session never starts.
                if (!TryWrite (envelope.Set (Schema.KRPC.Message.ConnectionResponseFieldNumber, response)))
                    return;
                state = State.Session;
                // Set only after the response has been written, so SessionEnded is reported only
                // for sessions that SessionStarted was told of.
                sessionStarted = true;
                Logger.WriteLine ("Client " + ClientLabel.Label (session) + " connected ('" + session.Name + "')", Logger.Severity.Info);
                server.SessionStarted (session);
            } else if (e.Request.ShouldDeny) {
                Refuse (ConnectionResponse.Types.Status.Denied, "The connection was denied");
            }
        }

        /// <summary>
        /// Refuse the connection and close it.
        /// </summary>
        void Refuse (ConnectionResponse.Types.Status status, string message)
        {
            Logger.WriteLine ("Refused a connection from " + Label + ": " + message, Logger.Severity.Warning);
            var response = new ConnectionResponse ();
            response.Status = status;
            response.Message = message;
            // After a timeout on a reusable connection, the buffered partial data is dropped, so
            // the next handshake starts from an empty buffer.
            if (!EndsByClosing && status == ConnectionResponse.Types.Status.Timeout)
                // The client that has stopped is gone, so there is no
                // need to read what it sent.
                bufferSize = 0;
            EndWith (envelope.Set (Schema.KRPC.Message.ConnectionResponseFieldNumber, response));
        }

        /// <summary>
        /// End the session of the client, telling it why.
        /// </summary>
        void End (Schema.KRPC.Disconnect.Types.Reason reason, string message)
        {
            // ServerStopped and Removed are logged as warnings; every other reason is logged as an
            // error.
            Logger.WriteLine ("Ending the session of client " + ClientLabel.Label (session) + ": " + message, reason == Schema.KRPC.Disconnect.Types.Reason.ServerStopped || reason == Schema.KRPC.Disconnect.Types.Reason.Removed ? Logger.Severity.Warning : Logger.Severity.Error);
            if (!EndsByClosing && reason == Schema.KRPC.Disconnect.Types.Reason.Timeout)
                // The client that has stopped is gone, so there is no
                // need to read what it sent.
                bufferSize = 0;
            EndWith (DisconnectMessage (reason, message));
        }

        /// <summary>
        /// A disconnect message, as it would be sent to the client.
        /// </summary>
        Google.Protobuf.IMessage DisconnectMessage (Schema.KRPC.Disconnect.Types.Reason reason, string message)
        {
            var disconnect = new Schema.KRPC.Disconnect ();
            disconnect.Reason = reason;
            disconnect.Message = message;
            return envelope.Set (Schema.KRPC.Message.DisconnectFieldNumber, disconnect);
        }

        /// <summary>
        /// End the session, and send the last message of it, giving up
        /// on the client if that last message fails in writing.
        /// </summary>
        void EndWith (Google.Protobuf.IMessage lastMessage)
        {
            // The session is ended before the last message is written, so the server is told of
            // the end even if the write fails.
            EndSession ();
            // On a failed write TryWrite has already closed the connection, so nothing more is
            // done.
            if (lastMessage != null && !TryWrite (lastMessage))
                return;
            // Bytes left in the buffer are decoded as the next connection request.
            if (!EndsByClosing) {
                // The connection can serve another session, to be started by
                // a new connection message.
                state = State.Handshake;
                return;
            }
            // Half-closed before draining, so the client sees the end of output while its
            // remaining data is still read.
            TryHalfClose ();
            state = State.Closing;
            // Reset then Start restarts the closing window from now.
            closingTimer.Reset ();
            closingTimer.Start ();
        }

        /// <summary>
        /// The client has ended its session.
        /// </summary>
        void ReceivedDisconnect (Schema.KRPC.Disconnect disconnect)
        {
            LogDisconnect (disconnect);
            EndWith (null);
        }

        /// <summary>
        /// Log a disconnect message the client has sent.
        /// </summary>
        void LogDisconnect (Schema.KRPC.Disconnect disconnect)
        {
            var reason = disconnect.Reason;
            var message = "Client " + ClientLabel.Label (session) + " disconnected (" + reason + ")";
            if (!string.IsNullOrEmpty (disconnect.Message))
                message += ": " + disconnect.Message;
            // A disconnect for UserAction is logged as a warning; any other reason is logged as an
            // error.
            Logger.WriteLine (message, reason == Schema.KRPC.Disconnect.Types.Reason.UserAction ? Logger.Severity.Warning : Logger.Severity.Error);
        }

        /// <summary>
        /// The disconnect message the client has sent, if it is still in the buffer.
        /// </summary>
        Schema.KRPC.Disconnect BufferedDisconnect ()
        {
            // A disconnect held by read-ahead is checked first, as it comes before anything still
            // in the buffer.
            if (heldMessage != null && heldMessage.ContentCase == Schema.KRPC.Message.ContentOneofCase.Disconnect)
                return heldMessage.Disconnect;
            try {
                Schema.KRPC.Message message;
                // Decoding consumes the buffer; requests found before the disconnect are dropped,
                // as the session is ending.
                while ((message = Decode ()) != null) {
                    if (message.ContentCase == Schema.KRPC.Message.ContentOneofCase.Disconnect)
                        return message.Disconnect;
                }
            } catch (ServerException) {
                // The rest of the buffer cannot be decoded.
            }
            return null;
        }

        bool sessionStarted;

        /// <summary>
        /// End the current session without sending anything to the client.
        /// </summary>
        void EndSession ()
        {
            // A session that was never approved was never reported as started, so it is not
            // reported as ended either.
            if (session != null && sessionStarted)
                server.SessionEnded (session);
            session = null;
            sessionStarted = false;
            // The requests that have been read ahead, but not yet handled, as well as
            // what has been read ahead of them.
            Request request;
            // Requests dropped here get no response.
            while (inbox.TryDequeue (out request))
                ;
            heldMessage = null;
            heldError = null;
            heldFailure = null;
            streamUpdate.Clear ();
        }

        /// <summary>
        /// Close the connection, discarding the messages that have not been sent.
        /// </summary>
        void CloseNow ()
        {
            lock (outputLock) {
                // Cleared under outputLock, so it waits for any send in progress, and nothing
                // discarded is sent afterwards.
                unsent.SetLength (0);
            }
            EndSession ();
            Client.Close ();
            state = State.Closed;
        }

        /// <summary>
        /// Read (and discard) the data the client sends after its session has been
        /// ended, until the client has nothing sent after its termination; giving up
        /// when the client goes away, or way too far after it.
        /// </summary>
        void Drain ()
        {
            bool closed;
            try {
                while (true) {
                    // The count Discard returns is consumed from the front of the buffer.
                    Consume (Discard (buffer, bufferSize, out closed));
                    // Stops without blocking when no data is waiting; the next Update carries on
                    // draining.
                    if (closed || !Stream.DataAvailable || closingTimer.ElapsedSeconds () > CLOSING_TIMEOUT)
                        break;
                    var read = Stream.Read (buffer, bufferSize, buffer.Length - bufferSize);
                    if (read == 0)
                        break;
                    bufferSize += read;
                }
            } catch (ServerException) {
                // The client went away while its session was being ended.
                CloseNow ();
                return;
            }
            // Otherwise the connection stays Closing and is drained again on the next Update.
            if (closed || !Client.Connected || closingTimer.ElapsedSeconds () > CLOSING_TIMEOUT)
                CloseNow ();
        }

        /// <summary>
        /// Send everything that has been encoded so far, so that responses and
        /// updates in it are not held back while the client waits for those.
        /// </summary>
        public void Flush()
        {
            if (unsent.Length > 0)
                TrySend ();
        }

        /// <summary>
        /// Send a message to the client <see cref="Output"/>, giving up on the client
        /// if sending fails. With holdBack, the message is buffered until
        /// <see cref="Flush"/> is called.
        /// </summary>
        bool TryWrite (Google.Protobuf.IMessage message, bool holdBack = false)
        {
            try {
                Write (message);
            } catch (ServerException e) {
                Logger.WriteLine ("Failed to write to " + Label + ": " + e.Message, Logger.Severity.Warning);
                // lock is reentrant, so this also works when the caller already holds receiveLock;
                // a write from Write(Client, Response) comes without it.
                lock (receiveLock) {
                    CloseNow ();
                }
                return false;
            }
            // Held-back data is sent anyway once it reaches 65536 bytes, so unsent stays bounded.
            if (holdBack && unsent.Length < MaxHeldBackBytes)
                return true;
            return TrySend ();
        }

        bool TrySend ()
        {
            try {
                SendOutput ();
                return true;
            } catch (ServerException e) {
                Logger.WriteLine ("Failed to write to " + Label + ": " + e.Message, Logger.Severity.Warning);
                lock (receiveLock) {
                    CloseNow ();
                }
                return false;
            }
        }

        /// <summary>
        /// Signal the client that no more data will be written.
        /// </summary>
        void TryHalfClose ()
        {
            try {
                HalfClose ();
            } catch (ServerException) {
                // Nothing to be done, the client goes away either way.
            }
        }

        #region Stream IO helpers

        /// <summary>
        /// Returns the message that has been read:
        /// may be null if a complete message has not been read.
        /// </summary>
        /// <param name="stalled">Set to true when starved for data, and the client has been silent for too long.</param>
        Schema.KRPC.Message Receive (out bool stalled)
        {
            stalled = false;
            // More data may be waiting in the transport, that is looked at before the stall
            // timer is judged, so that a client that is still sending is not timed out.
            var arrived = ReadAvailable ();
            var message = Decode ();
            if (message != null)
                return message;
            // A stall needs three things: no new data arrived on this call, bytes of an unfinished
            // message are buffered (or PartialMessage holds), and more than StallTimeout seconds
            // have passed since data last arrived.
            if (!arrived && (bufferSize > 0 || PartialMessage) && stallTimer.ElapsedSeconds () > StallTimeout) {
                stalled = true;
                // A failure does not end the connection, so wait for the full timeout
                // again, rather than timing out repeatedly.
                stallTimer.Reset ();
            }
            return null;
        }

        /// <summary>
        /// When the data last read from the client arrived, as the transport
        /// records it.
        /// </summary>
        long lastArrival;

        /// <summary>
        /// Read what the transport has, if that can be known without waiting,
        /// up to limit bytes in all (no limit when zero – the buffer grows, so
        /// that a message is not capped at its size).
        /// </summary>
        /// <returns>Whether data has been read.</returns>
        bool ReadAvailable (int limit = 0)
        {
            bool read = false;
            // With a limit of zero, only the available data bounds the loop; with a limit, reading
            // stops once bufferSize reaches it.
            while (Stream.DataAvailable && (limit == 0 || bufferSize < limit)) {
                if (bufferSize == buffer.Length) {
                    // Check for overflow; since we can only allocate an array
                    // of length up to Int32.MaxValue (0x7FFFFFFF).
                    if (buffer.Length > Int32.MaxValue - BUFFER_INCREASE_SIZE) {
                        // The buffered bytes are dropped, as the message they start can never be
                        // completed.
                        bufferSize = 0;
                        throw new MalformedRequestException ("The message is too large");
                    }
                    var tmp = new byte[buffer.Length + BUFFER_INCREASE_SIZE];
                    // Only the bytes in use are copied.
                    Array.Copy (buffer, tmp, bufferSize);
                    buffer = tmp;
                }
                var available = buffer.Length - bufferSize;
                if (limit > 0)
                    available = Math.Min (available, limit - bufferSize);
                var count = Stream.Read (buffer, bufferSize, available);
                if (count == 0)
                    break;
                bufferSize += count;
                read = true;
            }
            if (read) {
                // One timestamp per call, taken after its last read.
                lastArrival = Stream.LastArrival;
                stallTimer.Reset ();
                stallTimer.Start ();
            }
            return read;
        }

        /// <summary>
        /// Decode a message from bytes that are in the buffer.
        /// </summary>
        Schema.KRPC.Message Decode ()
        {
            // Loops because Read may consume bytes without producing a message; a zero count with
            // no message means the rest is incomplete.
            while (bufferSize > 0) {
                Schema.KRPC.Message message = null;
                // Reads from the buffer.
                int read;
                try {
                    read = Read (ref message, buffer, 0, bufferSize);
                } catch (MalformedRequestException e) {
                    // Drop the bytes of the malformed message, or everything that
                    // has been buffered when their count is not known.
                    Consume (e.BytesRead > 0 ? e.BytesRead : bufferSize);
                    throw;
                }
                // A count beyond bufferSize would corrupt the buffer bookkeeping, so it is
                // rejected before Consume.
                if (read > bufferSize)
                    throw new InvalidOperationException ("Read too many bytes");
                // Make available space in the buffer
                Consume (read);
                if (message != null)
                    return message;
                if (read == 0)
                    break;
            }
            return null;
        }

        void Consume (int read)
        {
            // A count of zero or less leaves the buffer unchanged.
            if (read >= bufferSize) {
                // Everything processed
                bufferSize = 0;
            }
            else if (read > 0) {
                // Shift currently used space down
                Array.Copy (buffer, read, buffer, 0, bufferSize - read);
                bufferSize -= read;
            }
        }

        #endregion

        enum State
        {
            Handshake,
            Pending,
            Session,
            Closing,
            Closed
        }

        /// <summary>
        /// The stream the actual writes of a <see cref="Connection"/> are targeted at:
        /// writes go onto the unsent data (see <see cref="Connection.Output"/>).
        /// </summary>
        sealed class OutputStream : System.IO.Stream
        {
            readonly Connection connection;

            public OutputStream (Connection outputConnection)
            {
                connection = outputConnection;
            }

            public override void Write (byte[] buffer, int offset, int count)
            {
                // Same lock as SendOutput, so an append never interleaves with the write and clear
                // of unsent.
                lock (connection.outputLock) {
                    connection.unsent.Write (buffer, offset, count);
                }
            }

            /// <summary>
            /// Nothing reaches the transport here; unsent goes out only through SendOutput.
            /// </summary>
            public override void Flush ()
            {
            }

            public override bool CanRead {
                get { return false; }
            }

            public override bool CanSeek {
                get { return false; }
            }

            public override bool CanWrite {
                get { return true; }
            }

            public override long Length {
                // Write-only and forward-only: only Write is supported.
                get { throw new NotSupportedException (); }
            }

            public override long Position {
                get { throw new NotSupportedException (); }
                set { throw new NotSupportedException (); }
            }

            public override int Read (byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException ();
            }

            public override long Seek (long offset, System.IO.SeekOrigin origin)
            {
                throw new NotSupportedException ();
            }

            public override void SetLength (long value)
            {
                throw new NotSupportedException ();
            }
        }
    }
}
