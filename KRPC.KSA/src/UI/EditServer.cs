using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.Server;

namespace KRPC.KSA.UI
{
    /// <summary>
    /// Editor for a server's configuration: its name, protocol and the protocol's settings. It
    /// edits a copy, so the stored configuration is unchanged until the edit is saved.
    /// </summary>
    internal sealed class EditServer
    {
        /// <summary>
        /// The protocols in the order the protocol list shows them.
        /// </summary>
        private static readonly Protocol[] Protocols = {
            Protocol.Protobuf_TCP, Protocol.Protobuf_WebSockets, Protocol.Protobuf_LocalSocket,
            Protocol.Protobuf_SerialIO, Protocol.JSON_Over_HTTP, Protocol.gRPC
        };

        private static readonly string[] ProtocolNames = Protocols.Select (MainWindow.ProtocolName).ToArray ();

        /// <summary>
        /// The settings each protocol has: the name after the protocol's settings prefix, its
        /// label, and whether it is a whole number.
        /// </summary>
        private static readonly Dictionary<Protocol, Tuple<string, string, bool>[]> ProtocolSettings = new Dictionary<Protocol, Tuple<string, string, bool>[]> {
            { Protocol.Protobuf_TCP, new[] { Address, Port } },
            { Protocol.Protobuf_WebSockets, new[] { Address, Port, Origins } },
            { Protocol.Protobuf_LocalSocket, new[] { Tuple.Create ("path", "Socket path", false) } },
            { Protocol.Protobuf_SerialIO, new[] { Tuple.Create ("port", "Serial port", false), Tuple.Create ("baud_rate", "Baud rate", true) } },
            { Protocol.JSON_Over_HTTP, new[] { Address, Port, Origins } },
            { Protocol.gRPC, new[] { Address, Port } }
        };

        private static Tuple<string, string, bool> Address => Tuple.Create ("address", "Address", false);
        private static Tuple<string, string, bool> Port => Tuple.Create ("port", "Port", true);
        private static Tuple<string, string, bool> Origins => Tuple.Create ("allowed_origins", "Allowed origins", false);

        private readonly Configuration.Server server;
        private string name;
        private int protocolIndex;

        /// <summary>
        /// The text of each setting, by key. An empty text leaves the setting at its default.
        /// </summary>
        private readonly Dictionary<string, string> settings;

        public EditServer (Configuration.Server server)
        {
            this.server = server;
            name = server.Name;
            protocolIndex = Array.IndexOf (Protocols, server.Protocol);
            settings = new Dictionary<string, string> (server.Settings);
        }

        /// <summary>
        /// Draw the fields, in place of the server's read-only lines.
        /// </summary>
        public void Draw ()
        {
            MainWindow.DrawTextRow ("Name", "name", ref name, name.Trim ().Length == 0, charsDecimal: false);
            MainWindow.DrawComboRow ("Protocol", "protocol", ProtocolNames, ref protocolIndex);
            if (protocolIndex < 0)
                return;
            var prefix = Configuration.Server.SettingsPrefix (Protocols [protocolIndex]);
            foreach (var setting in ProtocolSettings [Protocols [protocolIndex]]) {
                var key = prefix + setting.Item1;
                settings.TryGetValue (key, out var text);
                text = text ?? string.Empty;
                if (MainWindow.DrawTextRow (setting.Item2, key, ref text, false, setting.Item3))
                    settings [key] = text;
            }
        }

        /// <summary>
        /// The edited server, with the same id, or null after adding the reasons to
        /// <paramref name="errors"/> when the edit is not valid.
        /// </summary>
        public Configuration.Server Save (List<string> errors)
        {
            var valid = true;
            if (name.Trim ().Length == 0) {
                errors.Add ("The server name is empty");
                valid = false;
            }
            if (protocolIndex < 0) {
                errors.Add ("No protocol is chosen");
                valid = false;
            }
            if (!valid)
                return null;
            return new Configuration.Server {
                Id = server.Id,
                Name = name.Trim (),
                Protocol = Protocols [protocolIndex],
                // Empty texts are left out, so those settings take their defaults.
                Settings = settings.Where (x => x.Value.Length > 0).ToDictionary (x => x.Key, x => x.Value)
            };
        }
    }
}
