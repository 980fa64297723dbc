using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// The game with the mod and one connected client on a server of its own, for calling the
    /// services as a client program does.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly Game Game;
        public readonly Client Client;

        public Session (params string[] settings)
        {
            var port = Game.FreePort ();
            Game = new Game (Game.SettingsWith (port, settings));
            Client = new Client (port);
            Assert.Equal (Schema.KRPC.ConnectionResponse.Types.Status.Ok, Client.Connect ("Tests").Status);
        }

        /// <summary>
        /// Calls a procedure that must succeed, and returns its encoded value.
        /// </summary>
        public ByteString Call (string service, string procedure, params ByteString[] arguments)
        {
            return Wire.Call (Client, service, procedure, arguments);
        }

        /// <summary>
        /// Calls a procedure that must fail, and returns its error.
        /// </summary>
        public Schema.KRPC.Error Fail (string service, string procedure, params ByteString[] arguments)
        {
            var error = Client.Call (service, procedure, arguments).Results [0].Error;
            Assert.True (error != null, procedure + " did not fail");
            return error;
        }

        /// <summary>
        /// Runs frames of the game.
        /// </summary>
        public void Run (int frames)
        {
            Game.Command ("run " + frames);
        }

        public void Dispose ()
        {
            Client.Dispose ();
            Game.Dispose ();
        }
    }

    /// <summary>
    /// Encodings of the values that cross the wire.
    /// </summary>
    static class Value
    {
        public static ByteString Object (ulong id) => Encode.Write (x => x.WriteUInt64 (id));
        public static ulong ToObject (ByteString value) => value.CreateCodedInput ().ReadUInt64 ();
        public static ByteString Double (double value) => Encode.Write (x => x.WriteDouble (value));
        public static ByteString Float (float value) => Encode.Write (x => x.WriteFloat (value));
        public static ByteString UInt32 (uint value) => Encode.Write (x => x.WriteUInt32 (value));
        public static uint ToUInt32 (ByteString value) => value.CreateCodedInput ().ReadUInt32 ();

        /// <summary>
        /// A tuple of doubles, such as a position or a direction.
        /// </summary>
        public static ByteString Vector (params double[] items)
        {
            var tuple = new Schema.KRPC.Tuple ();
            foreach (var item in items)
                tuple.Items.Add (Double (item));
            return tuple.ToByteString ();
        }

        public static double[] ToVector (ByteString value)
        {
            return Schema.KRPC.Tuple.Parser.ParseFrom (value).Items.Select (Wire.ToDouble).ToArray ();
        }

        /// <summary>
        /// The items of a list, each still encoded.
        /// </summary>
        public static IList<ByteString> ToList (ByteString value)
        {
            return Schema.KRPC.List.Parser.ParseFrom (value).Items;
        }
    }
}
