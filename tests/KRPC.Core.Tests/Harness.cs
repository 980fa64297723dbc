/*
 * Running builds a server from a configuration, adds it to the core singleton, and drives Update
 * and EndFrame on a thread of its own. Client speaks length-delimited protobuf over TCP or any
 * given stream. Encode turns values into protobuf bytes and back. Tests share the core singleton
 * and its configuration, so the assembly turns off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Google.Protobuf;
using KRPC.Schema.KRPC;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace KRPC.Tests
{
    /// <summary>
    /// A server of the core, made from its configuration as the mod makes it, and driven frame by
    /// frame on a thread of its own as the game drives the mod.
    /// </summary>
    sealed class Running : IDisposable
    {
        public readonly global::KRPC.Server.Server Server;
        readonly Thread thread;
        volatile bool stop;
        /// <summary>
        /// Counts finished frames; it is bumped with Interlocked and read with Volatile, so waiting
        /// test threads see it advance.
        /// </summary>
        public int Frames;
        /// <summary>
        /// Work queued by BetweenFrames, run by the frame thread at the start of its next loop,
        /// before Update.
        /// </summary>
        readonly System.Collections.Concurrent.ConcurrentQueue<Action> actions = new System.Collections.Concurrent.ConcurrentQueue<Action> ();

        public Running (global::KRPC.Server.Protocol protocol = global::KRPC.Server.Protocol.Protobuf_TCP, Dictionary<string, string> settings = null)
        {
            var config = new Configuration.Server { Name = "Test", Protocol = protocol };
            var prefix = Configuration.Server.SettingsPrefix (protocol);
            // Port 0 lets the system pick a free port; Port reads it back from the server's
            // address.
            config.Settings [prefix + "port"] = "0";
            if (settings != null)
                foreach (var entry in settings)
                    config.Settings [entry.Key] = entry.Value;
            // The server is added to the core before it starts, and Dispose removes it again by
            // its id.
            Server = config.Create ();
            global::KRPC.Core.Instance.Add (Server);
            Server.Start ();
            // Each loop runs the queued actions, then one update and end of frame, then counts the
            // frame; stop is volatile, so the write in Dispose ends the loop.
            thread = new Thread (() => {
                while (!stop) {
                    Action action;
                    while (actions.TryDequeue (out action))
                        action ();
                    global::KRPC.Core.Instance.Update ();
                    global::KRPC.Core.Instance.EndFrame ();
                    Interlocked.Increment (ref Frames);
                    Thread.Sleep (1);
                }
            });
            thread.Start ();
        }

        /// <summary>
        /// Runs the action on the frame thread between two frames, as the game's user interface
        /// does, and returns once a whole frame has run after it.
        /// </summary>
        public void BetweenFrames (Action action)
        {
            Exception failure = null;
            // after stays -1 until the action has run, so the wait cannot end early. It then holds
            // one more than the current count, so Frames 10 gives 11, reached when the frame run
            // after the action is counted.
            int after = -1;
            actions.Enqueue (() => {
                try {
                    action ();
                } catch (Exception e) {
                    // The action's exception is caught on the frame thread, so the loop keeps
                    // running, and is rethrown on the caller's thread below.
                    failure = e;
                }
                Volatile.Write (ref after, Volatile.Read (ref Frames) + 1);
            });
            while (Volatile.Read (ref after) < 0 || Volatile.Read (ref Frames) < Volatile.Read (ref after))
                Thread.Sleep (1);
            if (failure != null)
                throw failure;
        }

        public int Port {
            // Takes the text after the last colon, so any address ending in :5000 gives 5000.
            get { return int.Parse (Server.Address.Substring (Server.Address.LastIndexOf (':') + 1)); }
        }

        public void Dispose ()
        {
            // The thread is joined before the server is removed, so no frame runs after the
            // removal.
            stop = true;
            thread.Join ();
            global::KRPC.Core.Instance.Remove (Server.Id);
        }
    }

    /// <summary>
    /// A client that speaks varint-delimited protobuf messages over TCP.
    /// </summary>
    sealed class Client : IDisposable
    {
        readonly TcpClient tcp;
        public readonly System.IO.Stream Stream;

        public Client (int port)
        {
            tcp = new TcpClient ("127.0.0.1", port);
            // A read waits at most 10 seconds, so a missing response fails the test instead of
            // hanging it.
            tcp.ReceiveTimeout = 10000;
            tcp.NoDelay = true;
            Stream = tcp.GetStream ();
        }

        /// <summary>
        /// A client over a stream of another transport, such as a local socket or a serial line.
        /// </summary>
        public Client (System.IO.Stream stream)
        {
            Stream = stream;
        }

        public void Send (Message message)
        {
            message.WriteDelimitedTo (Stream);
        }

        public Message Receive ()
        {
            return Message.Parser.ParseDelimitedFrom (Stream);
        }

        public ConnectionResponse Connect (string name)
        {
            Send (new Message { ConnectionRequest = new ConnectionRequest { ClientName = name, ProtocolVersion = 2 } });
            return Receive ().ConnectionResponse;
        }

        /// <summary>
        /// Calls one procedure with the given encoded arguments, and returns its result.
        /// </summary>
        public Schema.KRPC.Response Call (string service, string procedure, params ByteString[] arguments)
        {
            var call = new Schema.KRPC.ProcedureCall { Service = service, Procedure = procedure };
            // Null arguments are left out, so the server applies the procedure's default at that
            // position.
            for (int i = 0; i < arguments.Length; i++)
                if (arguments [i] != null)
                    call.Arguments.Add (new Schema.KRPC.Argument { Position = (uint)i, Value = arguments [i] });
            var request = new Schema.KRPC.Request ();
            request.Calls.Add (call);
            Send (new Message { Request = request });
            // Messages that are not a response, such as stream updates, are read and dropped.
            while (true) {
                var message = Receive ();
                if (message.ContentCase == Message.ContentOneofCase.Response)
                    return message.Response;
            }
        }

        public void Dispose ()
        {
            // Only the TCP constructor sets tcp; a client made over a given stream disposes that
            // stream instead.
            if (tcp != null)
                tcp.Dispose ();
            else
                Stream.Dispose ();
        }
    }

    static class Encode
    {
        /// <summary>
        /// The coded stream buffers its output, so it is flushed before the bytes are copied.
        /// </summary>
        public static ByteString Write (Action<CodedOutputStream> write)
        {
            var buffer = new MemoryStream ();
            var output = new CodedOutputStream (buffer);
            write (output);
            output.Flush ();
            return ByteString.CopyFrom (buffer.ToArray ());
        }

        /// <summary>
        /// SInt32 writes zigzag-encoded values, and ToSInt32 reads them the same way.
        /// </summary>
        public static ByteString SInt32 (int value) => Write (x => x.WriteSInt32 (value));
        public static ByteString String (string value) => Write (x => x.WriteString (value));
        public static int ToSInt32 (ByteString value) => value.CreateCodedInput ().ReadSInt32 ();
        public static string ToString (ByteString value) => value.CreateCodedInput ().ReadString ();
    }
}
