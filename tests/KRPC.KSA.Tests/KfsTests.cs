using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// The flight-software service KFS, loaded by the mod from its folder: availability, building
    /// and loading programs, running them, their status, console, globals and traces.
    /// </summary>
    public class KfsTests
    {
        /// <summary>
        /// A program that counts, prints and traces on every tick.
        /// </summary>
        const string Counter = "f64 x = 1\ni8 small\nbool flag\nadd x 1\nprint purr\ntrace speed x\n";

        static ByteString Files (params string[] namesAndTexts)
        {
            var dictionary = new Schema.KRPC.Dictionary ();
            for (int i = 0; i < namesAndTexts.Length; i += 2)
                dictionary.Entries.Add (new Schema.KRPC.DictionaryEntry { Key = Encode.String (namesAndTexts [i]), Value = Encode.String (namesAndTexts [i + 1]) });
            return dictionary.ToByteString ();
        }

        static ByteString Values (params (string Path, double Value)[] values)
        {
            var dictionary = new Schema.KRPC.Dictionary ();
            foreach (var (path, value) in values)
                dictionary.Entries.Add (new Schema.KRPC.DictionaryEntry { Key = Encode.String (path), Value = Value.Double (value) });
            return dictionary.ToByteString ();
        }

        /// <summary>
        /// A text that may be null, as an item of a struct: a presence byte, then the text.
        /// </summary>
        static string Optional (ByteString item) => item [0] == 0 ? null : Encode.ToString (ByteString.CopyFrom (item.Span.Slice (1)));

        static string[] Strings (ByteString list) => Value.ToList (list).Select (Encode.ToString).ToArray ();

        /// <summary>
        /// A session with kFS switched on, and the active vehicle's computer.
        /// </summary>
        static ByteString Computer (Session s)
        {
            s.Call ("KFS", "set_Available", Wire.Bool (true));
            return s.Call ("KFS", "Computer", s.Call ("KSA", "get_ActiveVehicle"));
        }

        static int Int (Session s, string procedure, ByteString computer) => Encode.ToSInt32 (s.Call ("KFS", procedure, computer));

        /// <summary>
        /// Runs frames until the computer is in the state.
        /// </summary>
        static void WaitForState (Session s, ByteString computer, int state)
        {
            for (int i = 0; i < 60 && Int (s, "Computer_get_State", computer) != state; i++)
                s.Run (1);
            Assert.Equal (state, Int (s, "Computer_get_State", computer));
        }

        /// <summary>
        /// kFS starts off, when no computer is handed out; a missing vehicle is named first; once
        /// on, each call gives the vehicle's one computer.
        /// </summary>
        [Fact]
        public void AvailabilityGatesTheComputers ()
        {
            using var s = new Session ();
            var vehicle = s.Call ("KSA", "get_ActiveVehicle");
            Assert.False (Wire.ToBool (s.Call ("KFS", "get_Available")));
            Assert.Equal ("InvalidOperationException", s.Fail ("KFS", "Computer", vehicle).Exception);
            Assert.Equal ("ArgumentNullException", s.Fail ("KFS", "Computer", Value.Object (0)).Exception);
            s.Call ("KFS", "set_Available", Wire.Bool (true));
            Assert.True (Wire.ToBool (s.Call ("KFS", "get_Available")));
            Assert.Equal (s.Call ("KFS", "Computer", vehicle), s.Call ("KFS", "Computer", vehicle));
        }

        /// <summary>
        /// A build gives each diagnostic with its place and hint, and includes the files it names;
        /// a load of a build with errors is refused and names them; files of neither kind are refused.
        /// </summary>
        [Fact]
        public void BuildReportsDiagnosticsAndBadProgramsAreNotLoaded ()
        {
            using var s = new Session ();
            var computer = Computer (s);
            var bad = Files ("main.c", "f64 x\npurr\nhalt\nprint never\n");
            var diagnostics = Value.ToList (s.Call ("KFS", "Computer_Build", computer, bad))
                .Select (x => Schema.KRPC.Tuple.Parser.ParseFrom (x).Items).ToArray ();
            Assert.Equal (2, diagnostics.Length);
            var error = diagnostics.Single (x => Wire.ToBool (x [0]));
            Assert.Equal ("E001", Encode.ToString (error [1]));
            Assert.Equal ("main.c", Encode.ToString (error [2]));
            Assert.Equal (2, Encode.ToSInt32 (error [3]));
            Assert.Equal (1, Encode.ToSInt32 (error [4]));
            Assert.Equal ("unknown statement 'purr'", Encode.ToString (error [5]));
            var warning = diagnostics.Single (x => !Wire.ToBool (x [0]));
            Assert.Equal ("W001", Encode.ToString (warning [1]));
            Assert.Equal (4, Encode.ToSInt32 (warning [3]));
            Assert.Equal ("it follows a halt", Optional (warning [6]));
            Assert.Empty (Value.ToList (s.Call ("KFS", "Computer_Build", computer, Files ("main.kasm", "include lib.inc\nadd y 1\n", "lib.inc", "f64 y\n"))));
            var refused = s.Fail ("KFS", "Computer_Load", computer, bad);
            Assert.Equal ("InvalidOperationException", refused.Exception);
            Assert.Contains ("E001", refused.Description);
            Assert.DoesNotContain ("W001", refused.Description);
            Assert.Equal (0, Int (s, "Computer_get_State", computer));
            Assert.Equal ("ArgumentException", s.Fail ("KFS", "Computer_Build", computer, Files ("notes.txt", "f64 x\n")).Exception);
            Assert.Equal ("InvalidOperationException", s.Fail ("KFS", "Computer_Start", computer).Exception);
        }

        /// <summary>
        /// A loaded program waits; started, it takes control and runs its ticks within the budget,
        /// printing to the console; stopped, reset and killed, it goes through its states; switching
        /// kFS off hands control back and stops further requests.
        /// </summary>
        [Fact]
        public void ProgramRunsUnderControlUntilStopped ()
        {
            using var s = new Session ();
            var computer = Computer (s);
            s.Call ("KFS", "Computer_Load", computer, Files ("main.c", Counter));
            Assert.Equal (1, Int (s, "Computer_get_State", computer));
            Assert.Equal (0, Int (s, "Computer_get_Mode", computer));
            s.Call ("KFS", "Computer_Start", computer);
            WaitForState (s, computer, 3);
            Assert.Equal (1, Int (s, "Computer_get_Mode", computer));
            Assert.True (Wire.ToBool (s.Call ("KFS", "Computer_get_UnderControl", computer)));
            Assert.Equal (20, Int (s, "Computer_get_TickRate", computer));
            Assert.Equal (3L, s.Call ("KFS", "Computer_get_CyclesUsed", computer).CreateCodedInput ().ReadSInt64 ());
            Assert.Equal (100L, s.Call ("KFS", "Computer_get_CycleBudget", computer).CreateCodedInput ().ReadSInt64 ());
            Assert.Equal (0L, s.Call ("KFS", "Computer_get_Overruns", computer).CreateCodedInput ().ReadSInt64 ());
            Assert.Empty (s.Call ("KFS", "Computer_get_Trap", computer));
            var log = Strings (s.Call ("KFS", "Computer_get_Log", computer));
            Assert.Equal ("reset: Start", log [0]);
            Assert.Contains ("purr", log);
            s.Call ("KFS", "Computer_Stop", computer);
            Assert.Equal (1, Int (s, "Computer_get_State", computer));
            Assert.Equal (0, Int (s, "Computer_get_Mode", computer));
            s.Call ("KFS", "Computer_ClearLog", computer);
            Assert.Empty (Strings (s.Call ("KFS", "Computer_get_Log", computer)));
            s.Call ("KFS", "Computer_Reset", computer);
            Assert.Equal ("reset: Manual", Strings (s.Call ("KFS", "Computer_get_Log", computer)) [0]);
            s.Call ("KFS", "Computer_Kill", computer);
            Assert.Equal (5, Int (s, "Computer_get_State", computer));
            s.Call ("KFS", "Computer_Reset", computer);
            WaitForState (s, computer, 3);
            s.Call ("KFS", "set_Available", Wire.Bool (false));
            Assert.Equal (0, Int (s, "Computer_get_Mode", computer));
            Assert.False (Wire.ToBool (s.Call ("KFS", "Computer_get_UnderControl", computer)));
            Assert.Equal ("InvalidOperationException", s.Fail ("KFS", "Computer_Stop", computer).Exception);
        }

        /// <summary>
        /// The program's globals are listed, read as they count and written; a value that does not
        /// fit its variable writes nothing; its traces give their newest sample.
        /// </summary>
        [Fact]
        public void GlobalsAreReadWrittenAndTraced ()
        {
            using var s = new Session ();
            var computer = Computer (s);
            s.Call ("KFS", "Computer_Load", computer, Files ("main.c", Counter));
            Assert.Equal (new [] { "x", "small", "flag" }, Strings (s.Call ("KFS", "Computer_get_Globals", computer)));
            Assert.Equal (1, Wire.ToDouble (s.Call ("KFS", "Computer_ReadGlobal", computer, Encode.String ("x"))));
            s.Call ("KFS", "Computer_Start", computer);
            WaitForState (s, computer, 3);
            Assert.Equal (new [] { "speed" }, Strings (s.Call ("KFS", "Computer_get_TraceChannels", computer)));
            Assert.True (Wire.ToFloat (s.Call ("KFS", "Computer_Trace", computer, Encode.String ("speed"))) > 1);
            s.Game.Command ("speed 0");
            s.Call ("KFS", "Computer_WriteGlobals", computer, Values (("x", 100), ("small", -128), ("flag", 1)));
            Assert.Equal (100, Wire.ToDouble (s.Call ("KFS", "Computer_ReadGlobal", computer, Encode.String ("x"))));
            Assert.Equal (-128, Wire.ToDouble (s.Call ("KFS", "Computer_ReadGlobal", computer, Encode.String ("small"))));
            Assert.Equal (1, Wire.ToDouble (s.Call ("KFS", "Computer_ReadGlobal", computer, Encode.String ("flag"))));
            foreach (var misfit in new [] { ("small", 128.0), ("small", 1.5), ("flag", 2.0), ("nothing", 0.0) })
                Assert.Equal ("ArgumentException", s.Fail ("KFS", "Computer_WriteGlobals", computer, Values (("x", 5), misfit)).Exception);
            Assert.Equal (100, Wire.ToDouble (s.Call ("KFS", "Computer_ReadGlobal", computer, Encode.String ("x"))));
            Assert.Equal ("ArgumentException", s.Fail ("KFS", "Computer_ReadGlobal", computer, Encode.String ("nothing")).Exception);
            Assert.Equal ("ArgumentException", s.Fail ("KFS", "Computer_Trace", computer, Encode.String ("nothing")).Exception);
        }

        /// <summary>
        /// A trap halts the program, gives back control and tells where it struck.
        /// </summary>
        [Fact]
        public void TrapHaltsTheProgramAndTellsWhere ()
        {
            using var s = new Session ();
            var computer = Computer (s);
            s.Call ("KFS", "Computer_Load", computer, Files ("main.c", "i32 n\ntrap 5\n"));
            s.Call ("KFS", "Computer_Start", computer);
            WaitForState (s, computer, 5);
            Assert.Equal (0, Int (s, "Computer_get_Mode", computer));
            var trap = Schema.KRPC.Tuple.Parser.ParseFrom (s.Call ("KFS", "Computer_get_Trap", computer)).Items;
            Assert.Equal (5, Encode.ToSInt32 (trap [0]));
            Assert.Equal ("main", Encode.ToString (trap [1]));
            Assert.Equal ("main.c", Optional (trap [2]));
            Assert.Equal (2, Encode.ToSInt32 (trap [3]));
        }
    }
}
