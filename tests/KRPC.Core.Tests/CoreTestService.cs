using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Google.Protobuf;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// A service for the tests of streams, remote objects, continuations and errors.
    /// </summary>
    [KRPCService]
    public static class CoreTest
    {
        /// <summary>
        /// The number of times <see cref="WaitForGate"/> has run, including its continuations.
        /// </summary>
        public static int Polls;

        /// <summary>
        /// A value that changes when a client sets it.
        /// </summary>
        [KRPCProperty]
        public static int Value { get; set; }

        /// <summary>
        /// Whether <see cref="WaitForGate"/> may return.
        /// </summary>
        [KRPCProperty]
        public static bool Gate { get; set; }

        /// <summary>
        /// Yields until the gate is open, then returns 42.
        /// </summary>
        [KRPCProcedure]
        public static int WaitForGate ()
        {
            Interlocked.Increment (ref Polls);
            if (!Gate)
                throw new YieldException<Func<int>> (WaitForGate);
            return 42;
        }

        /// <summary>
        /// Yields the given number of times, returning nothing.
        /// </summary>
        [KRPCProcedure]
        public static void CountDown (int times)
        {
            if (times > 0)
                throw new YieldException<Action> (() => CountDown (times - 1));
        }

        /// <summary>
        /// Yields the given number of times, then fails.
        /// </summary>
        [KRPCProcedure]
        public static int FailAfter (int times)
        {
            if (times > 0)
                throw new YieldException<Func<int>> (() => FailAfter (times - 1));
            throw new CoreTestException ("late");
        }

        [KRPCProcedure]
        public static void Fail (string description)
        {
            throw new CoreTestException (description);
        }

        [KRPCProcedure]
        public static Event Signal ()
        {
            return null;
        }

        /// <summary>
        /// Sweeps the object store on the game thread, as the mod does before an update.
        /// </summary>
        [KRPCProcedure]
        public static void Sweep ()
        {
            GameState.Sweep ();
        }

        [KRPCProcedure]
        public static string Describe (Pair pair, Mode mode = Mode.On, string note = null)
        {
            return pair.B + mode + note;
        }
    }

    public sealed class CoreTestException : Exception
    {
        public CoreTestException (string message) : base (message)
        {
        }
    }

    [KRPCEnum (Service = "CoreTest")]
    public enum Mode
    {
        Off = 0,
        On = 4
    }

    [KRPCStruct (Service = "CoreTest")]
    public struct Pair
    {
        [KRPCProperty]
        public int A { get; set; }

        [KRPCProperty]
        public string B { get; set; }
    }

    /// <summary>
    /// A game object that can be unloaded (dormant) or destroyed.
    /// </summary>
    [KRPCClass (Service = "CoreTest")]
    public sealed class Probe : IGameObjectState
    {
        readonly string name;

        Probe (string probeName)
        {
            name = probeName;
        }

        public GameObjectState GameObjectState { get; private set; }

        [KRPCMethod]
        public static Probe Create (string name)
        {
            return new Probe (name);
        }

        [KRPCProperty]
        public string Name {
            get { return name; }
        }

        [KRPCMethod]
        public void Unload ()
        {
            GameObjectState = GameObjectState.Unloading;
        }

        [KRPCMethod]
        public void Destroy ()
        {
            GameObjectState = GameObjectState.Destroyed;
        }
    }

    /// <summary>
    /// Calls over a client that keep the stream updates arriving before a response.
    /// </summary>
    sealed class Streaming
    {
        readonly Client client;
        readonly Queue<Schema.KRPC.StreamUpdate> updates = new Queue<Schema.KRPC.StreamUpdate> ();

        public Streaming (Client streamingClient)
        {
            client = streamingClient;
        }

        public static Schema.KRPC.ProcedureCall Call (string service, string procedure, params ByteString[] arguments)
        {
            var call = new Schema.KRPC.ProcedureCall { Service = service, Procedure = procedure };
            for (int i = 0; i < arguments.Length; i++)
                call.Arguments.Add (new Schema.KRPC.Argument { Position = (uint)i, Value = arguments [i] });
            return call;
        }

        public static void Send (Client client, params Schema.KRPC.ProcedureCall[] calls)
        {
            var request = new Schema.KRPC.Request ();
            request.Calls.Add (calls);
            client.Send (new Schema.KRPC.Message { Request = request });
        }

        /// <summary>
        /// Sends each call as a request of its own, all in one write.
        /// </summary>
        public static void SendEach (Client client, params Schema.KRPC.ProcedureCall[] calls)
        {
            var buffer = new System.IO.MemoryStream ();
            foreach (var call in calls) {
                var request = new Schema.KRPC.Request ();
                request.Calls.Add (call);
                new Schema.KRPC.Message { Request = request }.WriteDelimitedTo (buffer);
            }
            client.Stream.Write (buffer.ToArray (), 0, (int)buffer.Length);
        }

        public Schema.KRPC.ProcedureResult Run (string service, string procedure, params ByteString[] arguments)
        {
            Send (client, Call (service, procedure, arguments));
            while (true) {
                var message = client.Receive ();
                if (message.ContentCase == Schema.KRPC.Message.ContentOneofCase.Response)
                    return message.Response.Results [0];
                if (message.ContentCase == Schema.KRPC.Message.ContentOneofCase.StreamUpdate)
                    updates.Enqueue (message.StreamUpdate);
            }
        }

        public Schema.KRPC.StreamUpdate NextUpdate ()
        {
            if (updates.Count > 0)
                return updates.Dequeue ();
            var message = client.Receive ();
            Assert.Equal (Schema.KRPC.Message.ContentOneofCase.StreamUpdate, message.ContentCase);
            return message.StreamUpdate;
        }

        /// <summary>
        /// The next result of the stream with the given id, skipping updates without one.
        /// </summary>
        public Schema.KRPC.ProcedureResult NextResult (ulong id)
        {
            while (true) {
                var result = NextUpdate ().Results.FirstOrDefault (x => x.Id == id);
                if (result != null)
                    return result.Result;
            }
        }

        /// <summary>
        /// Whether a message has arrived that was not read.
        /// </summary>
        public static bool Pending (Client client)
        {
            return ((NetworkStream)client.Stream).DataAvailable;
        }
    }

    static class Values
    {
        public static ByteString UInt64 (ulong value) => Encode.Write (x => x.WriteUInt64 (value));
        public static ByteString Bool (bool value) => Encode.Write (x => x.WriteBool (value));
        public static ulong ToUInt64 (ByteString value) => value.CreateCodedInput ().ReadUInt64 ();
        public static bool ToBool (ByteString value) => value.CreateCodedInput ().ReadBool ();
        public static uint ToUInt32 (ByteString value) => value.CreateCodedInput ().ReadUInt32 ();

        /// <summary>
        /// Wait until the server has run the given number of further frames.
        /// </summary>
        public static void WaitFrames (Running server, int count)
        {
            var target = Volatile.Read (ref server.Frames) + count;
            for (int i = 0; Volatile.Read (ref server.Frames) < target; i++) {
                Assert.True (i < 10000, "The server stopped running frames");
                Thread.Sleep (1);
            }
        }
    }

    /// <summary>
    /// The rate control settings of the configuration, put back when disposed.
    /// </summary>
    sealed class KeptSettings : IDisposable
    {
        readonly bool adaptive = Configuration.Instance.AdaptiveRateControl;
        readonly bool verbose = Configuration.Instance.VerboseErrors;
        readonly uint rate = Configuration.Instance.TargetFrameRate;
        readonly uint time = Configuration.Instance.MaxTimePerFrame;
        readonly uint wait = Configuration.Instance.MaxCallWait;
        readonly uint hold = Configuration.Instance.TickHoldTimeout;

        public void Dispose ()
        {
            var configuration = Configuration.Instance;
            configuration.AdaptiveRateControl = adaptive;
            configuration.VerboseErrors = verbose;
            configuration.TargetFrameRate = rate;
            configuration.MaxTimePerFrame = time;
            configuration.MaxCallWait = wait;
            configuration.TickHoldTimeout = hold;
        }
    }

    /// <summary>
    /// An instance of an internal class of the core, run through reflection.
    /// </summary>
    sealed class Internal
    {
        readonly object target;

        public Internal (string typeName)
        {
            target = Activator.CreateInstance (typeof (Core).Assembly.GetType (typeName, true), true);
        }

        public object Run (string method, params object[] arguments)
        {
            return Run (method, arguments, out arguments);
        }

        public object Run (string method, object[] arguments, out object[] after)
        {
            after = arguments;
            try {
                return target.GetType ().GetMethod (method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke (target, arguments);
            } catch (TargetInvocationException e) {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture (e.InnerException).Throw ();
                throw;
            }
        }

        public T Get<T> (string property)
        {
            return (T)target.GetType ().GetProperty (property).GetValue (target);
        }
    }
}
