using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Google.Protobuf;
using KRPC.Schema.KRPC;
using Tomlet;
using Tomlet.Models;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// The game with the mod: the example program ModHost, started as a process of its own with a
    /// scratch documents folder. Its standard input takes a player's commands, each answered by
    /// "ok"; its standard error is the game's log.
    /// </summary>
    sealed class Game : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> output = new BlockingCollection<string> ();
        readonly StringBuilder log = new StringBuilder ();

        /// <summary>
        /// The start of the only error that the game may log, if any.
        /// </summary>
        public string ExpectedError;

        /// <summary>
        /// The documents folder, which holds kRPC/settings.toml.
        /// </summary>
        public readonly string Documents = Path.Combine (Path.GetTempPath (), "krpc-ksa-tests-" + Guid.NewGuid ().ToString ("N"));

        /// <summary>
        /// Starts the game with the given settings file, or none, and returns once the mod has
        /// loaded and a frame has run. The documents folder can be prepared before the start. The
        /// host is ModHost.dll in a folder of its own, by default the one this build made.
        /// </summary>
        public Game (string settings = null, Action<string> prepare = null, string host = null)
        {
            if (settings != null) {
                Directory.CreateDirectory (Path.GetDirectoryName (SettingsPath));
                File.WriteAllText (SettingsPath, settings);
            }
            if (prepare != null)
                prepare (Documents);
            host ??= ModHost;
            var info = new ProcessStartInfo (Environment.GetEnvironmentVariable ("DOTNET_HOST_PATH") ?? "dotnet") {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add (host);
            info.Environment ["KSA_DATA_DIR"] = Documents;
            process = Process.Start (info);
            process.OutputDataReceived += (sender, e) => {
                if (e.Data != null)
                    output.Add (e.Data);
            };
            process.ErrorDataReceived += (sender, e) => {
                if (e.Data != null)
                    lock (log)
                        log.AppendLine (e.Data);
            };
            process.BeginOutputReadLine ();
            process.BeginErrorReadLine ();
            try {
                Command ("run 1");
            } catch {
                process.Kill ();
                throw;
            }
        }

        public static string ModHost => typeof (Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute> ().First (x => x.Key == "ModHost").Value;

        public string SettingsPath {
            get { return Path.Combine (Documents, "kRPC", "settings.toml"); }
        }

        /// <summary>
        /// The settings file as it is now.
        /// </summary>
        public TomlDocument Settings {
            get { return new TomlParser ().Parse (File.ReadAllText (SettingsPath)); }
        }

        public string Log {
            get {
                lock (log)
                    return log.ToString ();
            }
        }

        /// <summary>
        /// Runs a command, and returns what it wrote before its "ok".
        /// </summary>
        public List<string> Command (string command)
        {
            process.StandardInput.WriteLine (command);
            process.StandardInput.Flush ();
            var lines = new List<string> ();
            string line;
            while ((line = ReadLine ()) != "ok") {
                Assert.False (line.StartsWith ("error: ", StringComparison.Ordinal), command + ": " + line);
                lines.Add (line);
            }
            return lines;
        }

        string ReadLine ()
        {
            string line;
            if (!output.TryTake (out line, 10000))
                throw new TimeoutException ("ModHost wrote nothing; its log: " + Log);
            return line;
        }

        /// <summary>
        /// What the last frame drew, as text.
        /// </summary>
        public string Print ()
        {
            return string.Join ("\n", Command ("print"));
        }

        /// <summary>
        /// Runs frames until one draws the text, and returns what it drew.
        /// </summary>
        public string WaitFor (string text)
        {
            for (int i = 0; i < 120; i++) {
                Command ("run 1");
                var drawn = Print ();
                if (drawn.Contains (text))
                    return drawn;
            }
            throw new Xunit.Sdk.XunitException ("No frame drew " + text + "; the last drew:\n" + Print ());
        }

        /// <summary>
        /// Ends the game; it must exit cleanly and must not have logged an error but the expected one.
        /// </summary>
        public void Dispose ()
        {
            if (!process.HasExited) {
                process.StandardInput.WriteLine ("quit");
                process.StandardInput.Flush ();
                if (!process.WaitForExit (10000))
                    process.Kill ();
            }
            process.WaitForExit ();
            var code = process.ExitCode;
            process.Dispose ();
            if (Directory.Exists (Documents))
                Directory.Delete (Documents, true);
            Assert.True (code == 0, "ModHost exited with " + code + "; its log: " + Log);
            var errors = Log.Split ('\n').Where (x => x.Contains ("] ERROR: ") || x.Contains ("Unhandled exception"));
            Assert.True (errors.All (x => ExpectedError != null && x.Contains ("] ERROR: " + ExpectedError)), "ModHost logged an error: " + Log);
        }

        /// <summary>
        /// A port on which nothing listens.
        /// </summary>
        public static int FreePort ()
        {
            var listener = new TcpListener (IPAddress.Loopback, 0);
            listener.Start ();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop ();
            return port;
        }

        /// <summary>
        /// Fails unless nothing listens on the port, for a test of a server on its default port.
        /// </summary>
        public static void AssertNothingListens (int port)
        {
            try {
                using (new TcpClient ("127.0.0.1", port))
                    Assert.Fail ("Something else listens on port " + port);
            } catch (SocketException) {
            }
        }

        /// <summary>
        /// A settings file with the given lines and one Protobuf over TCP server on the port.
        /// </summary>
        public static string SettingsWith (int port, params string[] lines)
        {
            return string.Join ("\n", lines) + "\n\n[[servers]]\nname = \"Test\"\nprotocol = \"Protobuf_TCP\"\ntcp_port = " + port + "\n";
        }
    }

    /// <summary>
    /// A client's side of the protocol, beyond the harness's client.
    /// </summary>
    static class Wire
    {
        public static ByteString Bool (bool value) => Encode.Write (x => x.WriteBool (value));
        public static bool ToBool (ByteString value) => value.CreateCodedInput ().ReadBool ();
        public static double ToDouble (ByteString value) => value.CreateCodedInput ().ReadDouble ();
        public static float ToFloat (ByteString value) => value.CreateCodedInput ().ReadFloat ();

        /// <summary>
        /// Sends a connection request without waiting for its answer.
        /// </summary>
        public static void Request (Client client, string name)
        {
            client.Send (new Message { ConnectionRequest = new ConnectionRequest { ClientName = name, ProtocolVersion = 2 } });
        }

        public static ConnectionResponse.Types.Status Answer (Client client)
        {
            return client.Receive ().ConnectionResponse.Status;
        }

        /// <summary>
        /// Whether the server has sent the client anything not yet read.
        /// </summary>
        public static bool Waiting (Client client)
        {
            return ((NetworkStream)client.Stream).DataAvailable;
        }

        /// <summary>
        /// The client's address as the server sees it.
        /// </summary>
        public static string Address (Client client)
        {
            var end = (IPEndPoint)((NetworkStream)client.Stream).Socket.LocalEndPoint;
            return end.Address.MapToIPv4 () + ":" + end.Port;
        }

        /// <summary>
        /// Calls a procedure that must succeed, and returns its value.
        /// </summary>
        public static ByteString Call (Client client, string service, string procedure, params ByteString[] arguments)
        {
            var result = client.Call (service, procedure, arguments).Results [0];
            Assert.True (result.Error == null, procedure + " failed: " + result.Error);
            return result.Value;
        }

        /// <summary>
        /// Sends a call of a procedure with no arguments without waiting for its result.
        /// </summary>
        public static void Send (Client client, string service, string procedure)
        {
            var request = new Request ();
            request.Calls.Add (new ProcedureCall { Service = service, Procedure = procedure });
            client.Send (new Message { Request = request });
        }
    }
}
