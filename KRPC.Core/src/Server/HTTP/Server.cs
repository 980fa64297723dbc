using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using KRPC.Server.ProtocolBuffers;
using KRPC.Server.TCP;
using KRPC.Utils;

namespace KRPC.Server.HTTP
{
    /// <summary>
    /// Implements the HTTP transport as a message server. Each HTTP request becomes
    /// a request on a single session client.
    /// </summary>
    public sealed class Server : IMessageServer
    {
        readonly TCPServer tcpServer;

        readonly AllowedOrigins allowedOrigins;

        Session session;

        bool sessionStarted;

        /// <summary>
        /// Service definitions taken when the server starts, holding the routes, the
        /// OpenAPI document and the value codec
        /// </summary>
        Definitions definitions;

        /// <summary>
        /// Maximum number of requests waiting on a connection before reading stops
        /// </summary>
        const int MaxWaiting = 64;

        public event EventHandler OnStarted;

        public event EventHandler OnStopped;

        /// <summary>
        /// Handlers are dropped. The single session is never offered for acceptance and is reported
        /// connected on the first Update while running.
        /// </summary>
        public event EventHandler<ClientRequestingConnectionEventArgs<IMessageStream>> OnClientRequestingConnection {
            add {
            }
            remove {
            }
        }

        public event EventHandler<ClientConnectedEventArgs<IMessageStream>> OnClientConnected;

        public event EventHandler<ClientDisconnectedEventArgs<IMessageStream>> OnClientDisconnected;

        /// <summary>
        /// Connections, mapped to their state
        /// </summary>
        readonly Dictionary<IClient<IByteStream>,Connection> connections = new Dictionary<IClient<IByteStream>, Connection> ();

        /// <summary>
        /// Snapshot of connections used when reading, as added or removed connections mutate the dictionary
        /// </summary>
        readonly List<Connection> updating = new List<Connection> ();

        /// <summary>
        /// Id given to the next request the server routes
        /// </summary>
        ulong nextId = 1;

        /// <summary>
        /// Requests read but not yet taken by the service
        /// </summary>
        readonly Queue<Pending> queued = new Queue<Pending> ();

        /// <summary>
        /// Requests taken by the service but not yet answered
        /// </summary>
        readonly Dictionary<ulong,Pending> running = new Dictionary<ulong, Pending> ();

        /// <summary>
        /// A request between being read off a connection and being answered
        /// </summary>
        sealed class Pending
        {
            public Schema.KRPC.Request Request;

            public Route Route;

            public Connection Connection;

            public Connection.Slot Slot;

            public long Arrived;
        }

        /// <summary>
        /// Constructs an HTTP server over the given byte server
        /// </summary>
        public Server (TCPServer server, AllowedOrigins origins = null)
        {
            tcpServer = server;
            allowedOrigins = origins ?? new AllowedOrigins (null);
            tcpServer.OnStarted += (s, e) => OnStarted.Invoke (this);
            tcpServer.OnStopped += (s, e) => OnStopped.Invoke (this);
            // A client that connects again replaces its earlier state.
            tcpServer.OnClientConnected += (s, e) => connections [e.Client] = new Connection (e.Client);
            tcpServer.OnClientDisconnected += (s, e) => connections.Remove (e.Client);
        }

        public void Start ()
        {
            // Definitions are taken once per start, so changes to the services apply only after a
            // restart.
            definitions = Definitions.Instance;
            tcpServer.Start ();
            // Each start creates a new session with a new Guid, so it never equals the session of
            // an earlier run.
            session = new Session (this);
            sessionStarted = false;
        }

        public void Stop ()
        {
            // The disconnect event is raised only if the matching connect event was raised.
            if (sessionStarted) {
                sessionStarted = false;
                EventHandlerExtensions.Invoke (OnClientDisconnected, this, new ClientDisconnectedEventArgs<IMessageStream> (session));
            }
            // The session is abandoned with its requests. Once the server has been
            // stopped these are never answered, and a restart creates a new session.
            queued.Clear ();
            // Late responses to cleared ids find no entry and are dropped by Respond.
            running.Clear ();
            tcpServer.Stop ();
            connections.Clear ();
        }

        public void Update ()
        {
            tcpServer.Update ();
            // Checked after the TCP update so a server stopped during it does not report a
            // session.
            if (!Running)
                return;
            // The session is reported connected once per start.
            if (!sessionStarted) {
                sessionStarted = true;
                EventHandlerExtensions.Invoke (OnClientConnected, this, new ClientConnectedEventArgs<IMessageStream> (session));
            }
            ReadConnections ();
        }

        /// <summary>
        /// Reads requests off the connections, over a snapshot of the connections as
        /// connecting and disconnecting clients mutate the dictionary
        /// </summary>
        void ReadConnections ()
        {
            updating.Clear ();
            updating.AddRange (connections.Values);
            foreach (var connection in updating)
                Read (connection);
        }

        public void Flush ()
        {
        }

        public string Address {
            get { return "http://" + tcpServer.Address; }
        }

        public AllowedOrigins AllowedOrigins {
            get { return allowedOrigins; }
        }

        public string Info {
            get { return tcpServer.Info; }
        }

        public bool Running {
            get { return tcpServer.Running; }
        }

        public IEnumerable<IClient<IMessageStream>> Clients {
            get {
                if (sessionStarted)
                    yield return session;
            }
        }

        public ulong BytesRead {
            get { return tcpServer.BytesRead; }
        }

        public ulong BytesWritten {
            get { return tcpServer.BytesWritten; }
        }

        public void ClearStats ()
        {
            tcpServer.ClearStats ();
        }

        /// <summary>
        /// Whether the client is the established HTTP session of this server
        /// </summary>
        internal bool IsSession (Session client)
        {
            return client == session && sessionStarted;
        }

        /// <summary>
        /// Whether an HTTP request is waiting to be taken, reading off the sockets on
        /// demand so requests are routed even if the Update method is not being called
        /// </summary>
        internal bool HasRequest {
            get {
                // The sockets are only read when nothing is queued, so waiting requests are served
                // before new ones are read.
                if (queued.Count == 0 && Running)
                    ReadConnections ();
                return queued.Count > 0;
            }
        }

        /// <summary>
        /// Takes the oldest waiting request for the service to run
        /// </summary>
        internal Service.Messages.Request TakeRequest ()
        {
            // Callers must check HasRequest first, because Dequeue throws on an empty queue.
            var pending = queued.Dequeue ();
            // Registered before the service runs so Respond can find the connection, route and
            // slot by id.
            running [pending.Request.Id] = pending;
            var result = pending.Request.ToMessage ();
            result.Arrived = pending.Arrived;
            return result;
        }

        /// <summary>
        /// Answers a request taken by the service, queueing the HTTP response on the
        /// connection it arrived on
        /// </summary>
        internal void Respond (Service.Messages.Response response)
        {
            Pending pending;
            // Ids that are unknown or already answered are ignored, as after Stop.
            if (!running.TryGetValue (response.Id, out pending))
                return;
            running.Remove (response.Id);
            int status;
            string body;
            try {
                // A result the codec cannot render still answers the request, with status 500.
                Render (pending.Route, response.ToProtobufMessage (), out status, out body);
            } catch (Exception e) {
                status = 500;
                body = ErrorBody (string.Empty, string.Empty, "Failed to encode the result: " + e.Message, string.Empty);
            }
            // The response goes into the slot reserved when the request was read, on the
            // connection it arrived on.
            pending.Connection.Complete (pending.Slot, BuildResponse (status, body, pending.Slot));
        }

        void Read (Connection connection)
        {
            // This connection is left unread while 64 requests wait on it.
            while (connection.Waiting < MaxWaiting) {
                HttpRequest request;
                Connection.Slot slot;
                try {
                    request = connection.Next ();
                } catch (RequestException e) {
                    // The bytes cannot be parsed further, so the error response closes the
                    // connection and reading stops.
                    slot = connection.Reserve (true);
                    connection.Complete (slot, BuildResponse (e, slot));
                    return;
                }
                if (request == null)
                    return;
                // The connection closes after this response unless the client asked to keep it
                // alive.
                slot = connection.Reserve (!request.KeepAlive);
                try {
                    Handle (connection, slot, request);
                } catch (RequestException e) {
                    // Client mistakes keep their own status. Anything else is logged and answered
                    // with 500.
                    connection.Complete (slot, BuildResponse (e, slot));
                } catch (Exception e) {
                    Logger.WriteLine ("HTTP: " + e, Logger.Severity.Error);
                    var body = ErrorBody (string.Empty, string.Empty, "Failed to handle the request: " + e.Message, string.Empty);
                    connection.Complete (slot, BuildResponse (500, body, slot));
                }
            }
        }

        void Handle (Connection connection, Connection.Slot slot, HttpRequest request)
        {
            // Host comes before origin because the origin is compared with the declared host.
            var host = CheckHost (request);
            CheckOrigin (request, host, slot);
            var path = request.Target;
            // The query string is dropped and never supplies arguments.
            int index = path.IndexOf ('?');
            if (index >= 0)
                path = path.Substring (0, index);
            var isDocumentation = path == "/" || path == "/openapi.json";
            // OPTIONS is answered before the route is matched by method. An unknown path still
            // fails with 404.
            if (request.Method == "OPTIONS") {
                var methods = isDocumentation ? "GET" : definitions.Routes.Methods (path);
                connection.Complete (slot, BuildResponse (204, null, slot, Preflight (slot, methods)));
                return;
            }
            if (isDocumentation) {
                if (request.Method != "GET")
                    throw new RequestException (405, path + " takes GET") { Allow = "GET" };
                // "/" answers 200 with an empty body. The quoted placeholder is replaced by a JSON
                // string of the server URL, built from the Host header.
                var document = path == "/" ? null : definitions.OpenApi.Replace ("\"%SERVER%\"", Json.Write ("http://" + host));
                connection.Complete (slot, BuildResponse (200, document, slot));
                return;
            }
            ulong id;
            var route = definitions.Routes.Find (request.Method, path, out id);
            var call = new Schema.KRPC.ProcedureCall ();
            call.Service = route.Service;
            call.Procedure = route.Procedure.Name;
            // The instance id is always argument 0, matching the positions in Route.Parameters
            // that start at 1.
            if (route.Instance)
                call.Arguments.Add (new Schema.KRPC.Argument { Position = 0, Value = Codec.EncodeObject (id) });
            // The body is parsed after the route is found, so path and method errors come before
            // body errors.
            object body = ParseBody (request);
            AddArguments (route, body, call);
            var rpc = new Schema.KRPC.Request ();
            // Ids start at 1 and are not reset by Start, so they stay unique for the lifetime of
            // the server.
            rpc.Id = nextId++;
            rpc.Calls.Add (call);
            // Zero means no arrival was recorded, so the current time is used.
            long arrived = connection.Client.Stream.LastArrival;
            queued.Enqueue (new Pending {
                Request = rpc,
                Route = route,
                Connection = connection,
                Slot = slot,
                Arrived = arrived != 0 ? arrived : Stopwatch.GetTimestamp ()
            });
        }

        /// <summary>
        /// Checks the HTTP/1.1 host header, preventing DNS rebinding by accepting only
        /// IP addresses and the names of the local machine, and returns the declared host
        /// </summary>
        static string CheckHost (HttpRequest request)
        {
            var value = request.Header ("host");
            if (value == null)
                throw new RequestException (400, "The request has no Host header");
            var name = value;
            IPAddress address;
            // "[::1]:50000" becomes "::1". Without a closing bracket the whole value is tried.
            if (name.StartsWith ("[", StringComparison.Ordinal)) {
                int end = name.IndexOf (']');
                name = end < 0 ? name : name.Substring (1, end - 1);
            } else if (name.IndexOf (':') >= 0) {
                // "localhost:8080" becomes "localhost".
                name = name.Substring (0, name.IndexOf (':'));
            }
            if (!IPAddress.TryParse (name, out address) && !MachineNames.Contains (name))
                throw new RequestException (403, "The host " + name + " is not allowed. Use localhost, an IP address or the name of the machine");
            // The full value, port included, is returned because it forms the origin and URL of
            // this server.
            return value;
        }

        static HashSet<string> machineNames;

        static HashSet<string> MachineNames {
            get {
                // Built once, matching case-insensitively. If the host name lookup fails, only
                // localhost is accepted.
                if (machineNames == null) {
                    machineNames = new HashSet<string> (StringComparer.OrdinalIgnoreCase) { "localhost" };
                    try {
                        var name = Dns.GetHostName ();
                        machineNames.Add (name);
                        machineNames.Add (name + ".local");
                    } catch (SocketException) {
                    }
                }
                return machineNames;
            }
        }

        void CheckOrigin (HttpRequest request, string host, Connection.Slot slot)
        {
            var origin = request.Header ("origin");
            // Requests with no Origin, or from this server's own origin, get no CORS headers.
            if (origin == null || origin == "http://" + host)
                return;
            if (!allowedOrigins.Allows (origin))
                throw new RequestException (403, "Requests from " + origin + " are not allowed. Add the origin to the server's allowed origins");
            // Echoed on the response so a browser permits the request
            slot.Origin = origin;
        }

        /// <summary>
        /// The response to a preflight request, which a browser sends before a
        /// cross-origin request that cannot be sent as a CORS simple request
        /// </summary>
        static List<KeyValuePair<string,string>> Preflight (Connection.Slot slot, string methods)
        {
            var result = new List<KeyValuePair<string, string>> ();
            // Without an origin this is a plain OPTIONS request, answered with the Allow header.
            if (slot.Origin == null) {
                result.Add (new KeyValuePair<string, string> ("Allow", methods));
                return result;
            }
            result.Add (new KeyValuePair<string, string> ("Access-Control-Allow-Methods", methods));
            result.Add (new KeyValuePair<string, string> ("Access-Control-Allow-Headers", "Content-Type"));
            // Browsers may reuse this preflight for 600 seconds.
            result.Add (new KeyValuePair<string, string> ("Access-Control-Max-Age", "600"));
            return result;
        }

        /// <summary>
        /// Reads a JSON request body, taking no body for an empty body
        /// </summary>
        static object ParseBody (HttpRequest request)
        {
            // An empty body means no arguments, whatever its content type.
            if (request.Body.Length == 0)
                return null;
            var content = request.Header ("content-type");
            // Parameters such as charset are ignored and the media type is compared
            // case-insensitively.
            if (content == null || content.Split (';') [0].Trim ().ToLowerInvariant () != "application/json")
                throw new RequestException (415, "The body must have the content type application/json");
            string text;
            try {
                // Invalid bytes throw a DecoderFallbackException, which derives from
                // ArgumentException.
                text = new UTF8Encoding (false, true).GetString (request.Body);
            } catch (ArgumentException) {
                throw new RequestException (400, "The body is not valid UTF-8");
            }
            try {
                return Json.Parse (text);
            } catch (JsonException e) {
                throw new RequestException (400, "Malformed JSON: " + e.Message);
            }
        }

        /// <summary>
        /// Adds the arguments of a route to a procedure call
        /// </summary>
        void AddArguments (Route route, object body, Schema.KRPC.ProcedureCall call)
        {
            // A missing body counts as an empty object. Arrays and scalars are rejected.
            var fields = body == null ? new Dictionary<string,object> () : body as Dictionary<string,object>;
            if (fields == null)
                throw new RequestException (400, "The body must be a JSON object");
            // Unknown fields are rejected before any argument is built.
            foreach (var key in fields.Keys)
                if (!route.Parameters.ContainsKey (key))
                    throw new RequestException (400, route.Procedure.Name + " has no parameter " + key);
            // Arguments are added in parameter position order.
            foreach (var entry in route.Parameters.OrderBy (x => x.Value)) {
                var parameter = route.Procedure.Parameters [entry.Value];
                object value;
                if (!fields.TryGetValue (entry.Key, out value)) {
                    // An omitted parameter with a default sends no argument, so the service uses
                    // its default.
                    if (!parameter.HasDefaultValue)
                        throw new RequestException (400, "Missing parameter " + entry.Key);
                    continue;
                }
                var argument = new Schema.KRPC.Argument { Position = (uint)entry.Value };
                // A JSON null is only accepted for nullable types.
                if (value == null) {
                    if (!parameter.Type.Nullable)
                        throw new RequestException (400, "Parameter " + entry.Key + " cannot be null");
                    argument.IsNull = true;
                } else {
                    argument.Value = definitions.Codec.Encode (value, parameter.Type, "Parameter " + entry.Key);
                }
                call.Arguments.Add (argument);
            }
        }

        /// <summary>
        /// Renders a response as an HTTP status and a JSON body
        /// </summary>
        void Render (Route route, Schema.KRPC.Response response, out int status, out string body)
        {
            Schema.KRPC.Error error;
            Schema.KRPC.ProcedureResult result = null;
            if (response.Error != null) {
                error = response.Error;
            } else {
                // Each HTTP request carries exactly one call, so only the first result is read.
                result = response.Results [0];
                error = result.Error;
            }
            if (error != null) {
                // Invalid arguments are a client mistake, everything else is a server
                // failure encoded as the JSON error payload
                status = error.Service == "KRPC" && error.Exception.StartsWith ("Argument", StringComparison.Ordinal) ? 400 : 500;
                body = ErrorBody (error.Service, error.Exception, error.Description, error.StackTrace);
                return;
            }
            status = 200;
            var type = route.Procedure.ReturnType;
            // Procedures without a return type answer "{}". The others answer {"value": ...}.
            if (type == null || type.Code == Schema.KRPC.Type.Types.TypeCode.None)
                body = "{}";
            else
                body = Json.Write (Routes.Entries ("value", result.IsNull ? null : definitions.Codec.Decode (result.Value, type)));
        }

        static string ErrorBody (string service, string name, string description, string stackTrace)
        {
            return Json.Write (Routes.Entries (
                "error", Routes.Entries (
                    "service", service,
                    "name", name,
                    "description", description,
                    "stack_trace", stackTrace)));
        }

        static byte[] BuildResponse (RequestException exception, Connection.Slot slot)
        {
            var headers = new List<KeyValuePair<string,string>> ();
            if (exception.Allow != null)
                headers.Add (new KeyValuePair<string,string> ("Allow", exception.Allow));
            return BuildResponse (exception.Status, ErrorBody (string.Empty, string.Empty, exception.Message, string.Empty), slot, headers);
        }

        /// <summary>
        /// Encodes an HTTP response
        /// </summary>
        static byte[] BuildResponse (int status, string body, Connection.Slot slot, IList<KeyValuePair<string,string>> headers = null)
        {
            // The trailing newline is counted in Content-Length, so "{}" is sent as 3 bytes.
            var content = body == null ? new byte [0] : Encoding.UTF8.GetBytes (body + "\n");
            var headerText = new StringBuilder ();
            headerText.Append ("HTTP/1.1 ").Append (status.ToString (CultureInfo.InvariantCulture)).Append (' ').Append (Reason (status)).Append ("\r\n");
            if (body != null) {
                headerText.Append ("Content-Type: application/json; charset=utf-8\r\n");
                headerText.Append ("Content-Length: ").Append (content.Length.ToString (CultureInfo.InvariantCulture)).Append ("\r\n");
            } else if (status != 204) {
                headerText.Append ("Content-Length: 0\r\n");
            }
            if (slot.Origin != null) {
                headerText.Append ("Access-Control-Allow-Origin: ").Append (slot.Origin).Append ("\r\n");
                // Vary tells caches that the response depends on the Origin header.
                headerText.Append ("Vary: Origin\r\n");
            }
            if (headers != null)
                foreach (var header in headers)
                    headerText.Append (header.Key).Append (": ").Append (header.Value).Append ("\r\n");
            if (slot.Close)
                headerText.Append ("Connection: close\r\n");
            headerText.Append ("\r\n");
            // ASCII encoding turns any non-ASCII character in a header value into '?'.
            var heading = Encoding.ASCII.GetBytes (headerText.ToString ());
            var result = new byte [heading.Length + content.Length];
            heading.CopyTo (result, 0);
            content.CopyTo (result, heading.Length);
            return result;
        }

        static string Reason (int status)
        {
            switch (status) {
            case 200:
                return "OK";
            case 204:
                return "No Content";
            case 400:
                return "Bad Request";
            case 403:
                return "Forbidden";
            case 404:
                return "Not Found";
            case 405:
                return "Method Not Allowed";
            case 415:
                return "Unsupported Media Type";
            case 413:
                return "Content Too Large";
            case 431:
                return "Request Header Fields Too Large";
            case 501:
                return "Not Implemented";
            case 505:
                return "HTTP Version Not Supported";
            // 500 and any other unlisted status take this reason.
            default:
                return "Internal Server Error";
            }
        }
    }

    /// <summary>
    /// Message stream for the HTTP session client, bridging the message server onto
    /// HTTP requests and responses
    /// </summary>
    sealed class SessionStream : IMessageStream
    {
        readonly Server server;

        public SessionStream (Server httpServer)
        {
            server = httpServer;
        }

        public bool DataAvailable {
            get { return server.HasRequest; }
        }

        public Service.Messages.Request Read ()
        {
            return server.TakeRequest ();
        }

        public void Write (Service.Messages.Response value)
        {
            server.Respond (value);
        }

        public void Write (Service.Messages.StreamUpdate value)
        {
            // Streams are long-lived and need a connection more persistent than a single
            // HTTP response, so they are not carried over HTTP
        }

        public void StreamRemoved (ulong id)
        {
        }

        /// <summary>
        /// Only logs. The session stays established.
        /// </summary>
        public void Disconnect (DisconnectReason reason, string message)
        {
            Logger.WriteLine ("HTTP: " + message, Logger.Severity.Warning);
        }

        public void Close ()
        {
        }
    }

    /// <summary>
    /// The single established client the HTTP transport exposes to a server, which
    /// represents the HTTP transport as a whole
    /// </summary>
    sealed class Session : IClient<IMessageStream>
    {
        readonly Server server;

        readonly SessionStream stream;

        public Session (Server httpServer)
        {
            server = httpServer;
            Guid = System.Guid.NewGuid ();
            stream = new SessionStream (httpServer);
        }

        public string Name {
            get { return "HTTP"; }
        }

        public Guid Guid { get; private set; }

        public string Address {
            get { return server.Address; }
        }

        public IMessageStream Stream {
            get { return stream; }
        }

        public bool Connected {
            // A session from an earlier start reports false.
            get { return server.Running && server.IsSession (this); }
        }

        public void Close ()
        {
        }

        public override bool Equals (object obj)
        {
            // Equality is by reference. The hash comes from the Guid, which is fixed for each
            // instance.
            return this == obj;
        }

        public bool Equals (IClient<IMessageStream> other)
        {
            return this == other;
        }

        public override int GetHashCode ()
        {
            return Guid.GetHashCode ();
        }
    }
}
