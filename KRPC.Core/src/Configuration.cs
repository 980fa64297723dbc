using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using KRPC.Server;
using KRPC.Utils;

namespace KRPC
{
    /// <summary>
    /// The server settings: the servers, how connections are accepted, rate control and the
    /// windows. The host loads and saves them.
    /// </summary>
    public sealed class Configuration
    {
        static Configuration instance;

        /// <summary>
        /// The settings in use.
        /// </summary>
        public static Configuration Instance {
            get {
                if (instance == null)
                    instance = new Configuration ();
                return instance;
            }
        }

        Configuration ()
        {
            Servers = new List<Server> ();
            ExpandedServers = new HashSet<Guid> ();
            AutoAcceptConnections = false;
            ConfirmRemoveClient = true;
            MainWindowVisible = true;
            MainWindowPosition = Tuple.Create (100f, 100f, 0f, 0f);
            InfoWindowPosition = Tuple.Create (100f, 700f, 0f, 0f);
            TickHoldTimeout = 5000000;
            Presets [1].Apply (this);
        }

        public bool AutoStartServers { get; set; }

        public bool AutoAcceptConnections { get; set; }

        /// <summary>
        /// Whether disconnecting a client asks for confirmation.
        /// </summary>
        public bool ConfirmRemoveClient { get; set; }

        /// <summary>
        /// Whether requests wait while the game is paused.
        /// </summary>
        public bool PauseServerWithGame { get; set; }

        /// <summary>
        /// Whether the time spent serving clients in a frame is adapted to keep the game at
        /// <see cref="TargetFrameRate"/>, rather than fixed at <see cref="MaxTimePerFrame"/>.
        /// </summary>
        public bool AdaptiveRateControl { get; set; } = true;

        /// <summary>
        /// Whether errors sent to clients carry their stack traces.
        /// </summary>
        public bool VerboseErrors { get; set; }

        /// <summary>
        /// Whether debug lines are logged.
        /// </summary>
        public bool DebugLogging {
            get { return Logger.Level == Logger.Severity.Debug; }
            set { Logger.Level = value ? Logger.Severity.Debug : Logger.Severity.Info; }
        }

        public bool MainWindowVisible { get; set; }

        public bool InfoWindowVisible { get; set; }

        /// <summary>
        /// The frame rate adaptive rate control keeps the game at, in frames per second.
        /// </summary>
        public uint TargetFrameRate { get; set; }

        /// <summary>
        /// The most time spent serving clients in a frame, in microseconds.
        /// </summary>
        public uint MaxTimePerFrame { get; set; }

        /// <summary>
        /// How long a frame may wait for a client's next request, in microseconds.
        /// </summary>
        public uint MaxCallWait { get; set; }

        /// <summary>
        /// How long a client may hold the game's frames without stepping them, in microseconds.
        /// </summary>
        public uint TickHoldTimeout { get; set; }

        /// <summary>
        /// The main window's x, y, width and height; a width of 0 is the default size.
        /// </summary>
        public Tuple<float, float, float, float> MainWindowPosition { get; set; }

        /// <summary>
        /// The info window's x, y, width and height; a width of 0 is the default size.
        /// </summary>
        public Tuple<float, float, float, float> InfoWindowPosition { get; set; }

        /// <summary>
        /// The configured servers.
        /// </summary>
        public IList<Server> Servers { get; private set; }

        /// <summary>
        /// The ids of the servers shown expanded in the main window.
        /// </summary>
        public HashSet<Guid> ExpandedServers { get; private set; }

        /// <summary>
        /// The servers of a fresh install: one Protobuf over TCP server.
        /// </summary>
        public static IList<Server> DefaultServers ()
        {
            return new List<Server> { new Server { Name = "Default Server", Protocol = Protocol.Protobuf_TCP } };
        }

        /// <summary>
        /// A new server for the protocol, with a name no configured server has and the default
        /// settings. It is not added to <see cref="Servers"/>.
        /// </summary>
        public Server NewServer (Protocol protocol)
        {
            var name = "Server";
            for (var i = 2; Servers.Any (x => x.Name == name); i++)
                name = "Server " + i.ToString (CultureInfo.InvariantCulture);
            return new Server { Name = name, Protocol = protocol };
        }

        /// <summary>
        /// The configured server with the id. Throws <see cref="KeyNotFoundException"/> if there is none.
        /// </summary>
        public Server GetServer (Guid id)
        {
            foreach (var server in Servers)
                if (server.Id == id)
                    return server;
            throw new KeyNotFoundException ("No server has the id " + id);
        }

        /// <summary>
        /// Replace the configured server that has the same id as the given one.
        /// </summary>
        public void ReplaceServer (Server server)
        {
            Servers [Servers.IndexOf (GetServer (server.Id))] = server;
        }

        /// <summary>
        /// Remove the configured server with the id.
        /// </summary>
        public void RemoveServer (Guid id)
        {
            Servers.Remove (GetServer (id));
            ExpandedServers.Remove (id);
        }

        /// <summary>
        /// Rate control settings chosen together.
        /// </summary>
        public sealed class Preset
        {
            public Preset (string name, uint targetFrameRate, uint maxTimePerFrame, uint maxCallWait)
            {
                Name = name;
                TargetFrameRate = targetFrameRate;
                MaxTimePerFrame = maxTimePerFrame;
                MaxCallWait = maxCallWait;
            }

            public string Name { get; private set; }

            public uint TargetFrameRate { get; private set; }

            public uint MaxTimePerFrame { get; private set; }

            public uint MaxCallWait { get; private set; }

            /// <summary>
            /// Set the preset's rate control settings; the others are left alone.
            /// </summary>
            public void Apply (Configuration configuration)
            {
                configuration.TargetFrameRate = TargetFrameRate;
                configuration.MaxTimePerFrame = MaxTimePerFrame;
                configuration.MaxCallWait = MaxCallWait;
            }

            /// <summary>
            /// Whether the configuration has the preset's rate control settings.
            /// </summary>
            public bool Matches (Configuration configuration)
            {
                return configuration.TargetFrameRate == TargetFrameRate &&
                    configuration.MaxTimePerFrame == MaxTimePerFrame &&
                    configuration.MaxCallWait == MaxCallWait;
            }
        }

        /// <summary>
        /// The presets, from the least to the most time given to clients.
        /// </summary>
        public static IList<Preset> Presets { get; } = new List<Preset> {
            new Preset ("Game first", 60, 1000, 0),
            new Preset ("Balanced", 60, 5000, 500),
            new Preset ("Clients first", 30, 20000, 5000)
        }.AsReadOnly ();

        /// <summary>
        /// The preset the rate control settings match, or null if they match none.
        /// </summary>
        public Preset CurrentPreset {
            get { return Presets.FirstOrDefault (x => x.Matches (this)); }
        }

        /// <summary>
        /// A configured server: its protocol, name and settings.
        /// </summary>
        public sealed class Server
        {
            /// <summary>
            /// A server with a new id, no name, and no settings (so every setting is its default).
            /// </summary>
            public Server ()
            {
                Id = Guid.NewGuid ();
                Settings = new Dictionary<string, string> ();
            }

            public Guid Id { get; set; }

            /// <summary>
            /// Null until the server is named.
            /// </summary>
            public string Name { get; set; }

            public Protocol Protocol { get; set; }

            /// <summary>
            /// The settings, each keyed by the protocol's <see cref="SettingsPrefix"/> and the
            /// setting's name. A missing setting takes its default.
            /// </summary>
            public Dictionary<string, string> Settings { get; set; }

            /// <summary>
            /// The prefix of the setting keys of a protocol.
            /// </summary>
            public static string SettingsPrefix (Protocol protocol)
            {
                switch (protocol) {
                case Protocol.Protobuf_TCP:
                    return "tcp_";
                case Protocol.Protobuf_WebSockets:
                    return "websockets_";
                case Protocol.Protobuf_SerialIO:
                    return "serial_";
                case Protocol.Protobuf_LocalSocket:
                    return "local_socket_";
                case Protocol.JSON_Over_HTTP:
                    return "http_";
                case Protocol.gRPC:
                    return "grpc_";
                default:
                    throw new ArgumentException ("Unknown protocol " + protocol);
                }
            }

            /// <summary>
            /// The web page origins allowed by default: none.
            /// </summary>
            public static string DefaultAllowedOrigins (Protocol protocol)
            {
                return string.Empty;
            }

            /// <summary>
            /// The value of a setting of this server's protocol, or its default.
            /// </summary>
            string Setting (string name, string defaultValue)
            {
                return DictionaryExtensions.GetValueOrDefault (Settings, SettingsPrefix (Protocol) + name, defaultValue);
            }

            IPAddress Address ()
            {
                var text = Setting ("address", IPAddress.Loopback.ToString ());
                IPAddress address;
                if (!IPAddress.TryParse (text, out address))
                    throw new ServerException ("The address " + text + " of server " + Name + " is not an IP address");
                return address;
            }

            ushort Port (ushort defaultPort)
            {
                var text = Setting ("port", defaultPort.ToString (CultureInfo.InvariantCulture));
                ushort port;
                if (!ushort.TryParse (text, NumberStyles.None, CultureInfo.InvariantCulture, out port))
                    throw new ServerException ("The port " + text + " of server " + Name + " is not a port number");
                return port;
            }

            int BaudRate ()
            {
                var text = Setting ("baud_rate", "9600");
                int rate;
                if (!int.TryParse (text, NumberStyles.None, CultureInfo.InvariantCulture, out rate) || rate == 0)
                    throw new ServerException ("The baud rate " + text + " of server " + Name + " is not valid");
                return rate;
            }

            AllowedOrigins Origins ()
            {
                var text = Setting ("allowed_origins", DefaultAllowedOrigins (Protocol));
                if (!AllowedOrigins.IsValid (text))
                    throw new ServerException ("The allowed origins " + text + " of server " + Name + " are not valid");
                return new AllowedOrigins (text);
            }

            /// <summary>
            /// Create the server these settings describe. gRPC servers are made by the gRPC
            /// assembly instead. Throws <see cref="ServerException"/> if a setting is not valid.
            /// </summary>
            public global::KRPC.Server.Server Create ()
            {
                IMessageServer server;
                switch (Protocol) {
                case Protocol.Protobuf_TCP:
                    server = new global::KRPC.Server.Delimited.Server (new global::KRPC.Server.TCP.TCPServer (Address (), Port (50000)));
                    break;
                case Protocol.Protobuf_WebSockets:
                    server = new global::KRPC.Server.WebSockets.Server (new global::KRPC.Server.TCP.TCPServer (Address (), Port (50001)), Origins ());
                    break;
                case Protocol.Protobuf_SerialIO:
                    server = new global::KRPC.Server.SerialIO.Server (new global::KRPC.Server.SerialIO.ByteServer (
                        Setting ("port", OperatingSystem.IsWindows () ? "COM1" : "/dev/ttyS0"), BaudRate ()));
                    break;
                case Protocol.Protobuf_LocalSocket:
                    server = new global::KRPC.Server.Delimited.Server (new global::KRPC.Server.LocalSocket.LocalSocketServer (
                        Setting ("path", System.IO.Path.Combine (System.IO.Path.GetTempPath (), "krpc.sock"))));
                    break;
                case Protocol.JSON_Over_HTTP:
                    server = new global::KRPC.Server.HTTP.Server (new global::KRPC.Server.TCP.TCPServer (Address (), Port (50003)), Origins ());
                    break;
                default:
                    throw new ServerException ("Servers of protocol " + Protocol + " are not created here");
                }
                return new global::KRPC.Server.Server (Id, Protocol, Name, server);
            }
        }
    }
}
