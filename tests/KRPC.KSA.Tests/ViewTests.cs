using System;
using System.Linq;
using System.Text.RegularExpressions;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// The camera, the drawings in the scene and the clients' windows (jobs J34–J36).
    /// </summary>
    public class ViewTests
    {
        /// <summary>
        /// A tuple of floats, such as a colour or a window's position.
        /// </summary>
        static ByteString Floats (params float[] items)
        {
            var tuple = new Schema.KRPC.Tuple ();
            foreach (var item in items)
                tuple.Items.Add (Value.Float (item));
            return tuple.ToByteString ();
        }

        static float[] ToFloats (ByteString value) => Schema.KRPC.Tuple.Parser.ParseFrom (value).Items.Select (Wire.ToFloat).ToArray ();

        /// <summary>
        /// The camera follows the vehicle in orbit mode; its angles, distance and field of view
        /// are read back as set; it can follow a body instead, and in map mode the distance is the
        /// map's scope. Out-of-range values, and angles outside the orbit and map modes, are refused.
        /// </summary>
        [Fact]
        public void CameraTakesItsViewAndFocus ()
        {
            using var s = new Session ();
            var v = Rpc.Obj (s, "get_ActiveVehicle");
            var camera = Rpc.O (Rpc.Obj (s, "get_Camera"));
            Assert.Equal (0, Rpc.Int (s, "Camera_get_Mode", camera));
            Assert.Equal (v, Rpc.Obj (s, "Camera_get_FocusedVehicle", camera));
            var distance = Rpc.Float (s, "Camera_get_Distance", camera);
            s.Call ("KSA", "Camera_set_Distance", camera, Value.Float (2 * distance));
            Assert.Equal (2 * distance, Rpc.Float (s, "Camera_get_Distance", camera), 1);
            s.Call ("KSA", "Camera_set_Azimuth", camera, Value.Float (30));
            s.Call ("KSA", "Camera_set_Elevation", camera, Value.Float (-45));
            s.Call ("KSA", "Camera_set_FieldOfView", camera, Value.Float (60));
            Assert.Equal (30, Rpc.Float (s, "Camera_get_Azimuth", camera), 3);
            Assert.Equal (-45, Rpc.Float (s, "Camera_get_Elevation", camera), 3);
            Assert.Equal (60, Rpc.Float (s, "Camera_get_FieldOfView", camera), 3);
            Assert.Equal ("ArgumentOutOfRangeException", s.Fail ("KSA", "Camera_set_Elevation", camera, Value.Float (100)).Exception);
            Assert.Equal ("ArgumentOutOfRangeException", s.Fail ("KSA", "Camera_set_FieldOfView", camera, Value.Float (10)).Exception);
            var earth = Rpc.Body (s, "Earth");
            s.Call ("KSA", "Camera_set_FocusedBody", camera, Rpc.O (earth));
            Assert.Equal (earth, Rpc.Obj (s, "Camera_get_FocusedBody", camera));
            Assert.Equal (0ul, Rpc.Obj (s, "Camera_get_FocusedVehicle", camera));
            s.Call ("KSA", "Camera_set_Mode", camera, Rpc.I (2));
            Assert.Equal (2, Rpc.Int (s, "Camera_get_Mode", camera));
            s.Call ("KSA", "Camera_set_Distance", camera, Value.Float (1e8f));
            Assert.Equal (1e8f, Rpc.Float (s, "Camera_get_Distance", camera));
            s.Call ("KSA", "Camera_set_Mode", camera, Rpc.I (3));
            Assert.Equal ("InvalidOperationException", s.Fail ("KSA", "Camera_get_Azimuth", camera).Exception);
        }

        /// <summary>
        /// Text drawn at the vehicle shows in the frame in its colour, goes when hidden; a line
        /// keeps its ends and is drawn in the scene, a circle its axis as a unit vector; a client
        /// clears only its own drawings, and a client's drawings go when it disconnects.
        /// </summary>
        [Fact]
        public void DrawingsShowUntilHiddenOrTheirClientLeaves ()
        {
            using var s = new Session ();
            var frame = Rpc.O (Rpc.Obj (s, "Vehicle_get_ReferenceFrame", Rpc.O (Rpc.Obj (s, "get_ActiveVehicle"))));
            var origin = Value.Vector (0, 0, 0);
            var text = Rpc.O (Rpc.Obj (s, "Drawing_static_AddText", Rpc.S ("Hello kittens"), origin, frame, Value.Float (16), Wire.Bool (true)));
            var white = s.Game.WaitFor ("\"Hello kittens\"").Split ('\n').Last (x => x.Contains ("\"Hello kittens\""));
            s.Call ("KSA", "Text_set_Color", text, Floats (1, 0, 0));
            s.Run (2);
            var red = s.Game.Print ().Split ('\n').Last (x => x.Contains ("\"Hello kittens\""));
            Assert.NotEqual (white, red);
            Assert.Equal ("ArgumentOutOfRangeException", s.Fail ("KSA", "Text_set_Size", text, Value.Float (0)).Exception);
            s.Call ("KSA", "Text_set_Visible", text, Wire.Bool (false));
            s.Run (2);
            Assert.DoesNotContain ("Hello kittens", s.Game.Print ());
            var line = Rpc.O (Rpc.Obj (s, "Drawing_static_AddLine", origin, Value.Vector (10, 0, 0), frame, Wire.Bool (true)));
            Assert.Equal (new [] { 10.0, 0, 0 }, Value.ToVector (s.Call ("KSA", "Line_get_End", line)));
            // The scene shows the line in white, its ends 10 m apart relative to the camera.
            var drawn = s.Game.WaitFor ("line from").Split ('\n').Single (x => x.StartsWith ("line from"));
            var n = Regex.Matches (drawn, @"-?[\d.]+(E[-+]\d+)?").Select (x => double.Parse (x.Value)).ToArray ();
            Assert.Equal (10, Math.Sqrt (Enumerable.Range (0, 3).Sum (i => Math.Pow (n [i + 3] - n [i], 2))), 3);
            Assert.EndsWith ("colour (1, 1, 1, 1)", drawn);
            // A circle's axis is kept as a unit vector; it must have a direction.
            var circle = Rpc.O (Rpc.Obj (s, "Drawing_static_AddCircle", origin, Value.Vector (0, 0, 2), Value.Float (5), frame, Wire.Bool (true)));
            Assert.Equal (new [] { 0.0, 0, 1 }, Value.ToVector (s.Call ("KSA", "Circle_get_Normal", circle)));
            Assert.Equal ("ArgumentException", s.Fail ("KSA", "Drawing_static_AddCircle", origin, origin, Value.Float (5), frame, Wire.Bool (true)).Exception);
            using (var other = new Client (Rpc.Port (s))) {
                other.Connect ("Other");
                Wire.Call (other, "KSA", "Drawing_static_AddText", Rpc.S ("Goodbye"), origin, frame, Value.Float (16), Wire.Bool (true));
                s.Game.WaitFor ("\"Goodbye\"");
                // Clearing one's own drawings leaves the other client's.
                s.Call ("KSA", "Drawing_static_Clear", Wire.Bool (true));
                Assert.Equal ("ObjectDestroyedException", s.Fail ("KSA", "Line_get_End", line).Exception);
                s.Run (2);
                Assert.Contains ("Goodbye", s.Game.Print ());
            }
            for (int i = 0; i < 60 && s.Game.Print ().Contains ("Goodbye"); i++)
                s.Run (1);
            Assert.DoesNotContain ("Goodbye", s.Game.Print ());
        }

        /// <summary>
        /// A client's window with a button, a text field, a toggle, a slider and a dropdown is drawn
        /// where it was put;
        /// clicks and typed text reach them; a removed widget goes, and so does a client's window when it disconnects.
        /// </summary>
        [Fact]
        public void WindowWidgetsTakeClicksAndText ()
        {
            using var s = new Session ();
            var window = Rpc.O (Rpc.Obj (s, "UI_static_AddWindow", Rpc.S ("Kitten panel"), Wire.Bool (true)));
            var button = Rpc.O (Rpc.Obj (s, "Window_AddButton", window, Rpc.S ("Purr"), Wire.Bool (true)));
            var field = Rpc.O (Rpc.Obj (s, "Window_AddInputField", window, Rpc.S ("Name"), Wire.Bool (true)));
            var toggle = Rpc.O (Rpc.Obj (s, "Window_AddToggle", window, Rpc.S ("Fluffy"), Wire.Bool (true)));
            var slider = Rpc.O (Rpc.Obj (s, "Window_AddSlider", window, Rpc.S ("Tail"), Value.Float (0), Value.Float (10), Wire.Bool (true)));
            var options = new Schema.KRPC.List ();
            options.Items.Add (Rpc.S ("Tabby"));
            options.Items.Add (Rpc.S ("Calico"));
            var dropdown = Rpc.O (Rpc.Obj (s, "Window_AddDropdown", window, options.ToByteString (), Rpc.S ("Coat"), Wire.Bool (true)));
            s.Call ("KSA", "Window_set_Position", window, Floats (100, 120));
            var drawn = s.Game.WaitFor ("Kitten panel");
            Assert.Contains ("Purr", drawn);
            Assert.Contains ("Name", drawn);
            Assert.False (Rpc.Bool (s, "Button_get_Clicked", button));
            Assert.Equal (new [] { 100f, 120f }, ToFloats (s.Call ("KSA", "Window_get_Position", window)));
            Assert.Equal ("ArgumentOutOfRangeException", s.Fail ("KSA", "Window_set_Size", window, Floats (0, 100)).Exception);
            s.Game.Command ("click Purr");
            s.Game.Command ("click Fluffy");
            s.Game.Command ("type Name=Tom");
            s.Game.Command ("type Tail=12");
            s.Game.Command ("click Coat");
            s.Run (2);
            s.Game.Command ("click Calico");
            s.Run (2);
            Assert.True (Rpc.Bool (s, "Button_get_Clicked", button));
            Assert.Equal ("Tom", Rpc.Str (s, "InputField_get_Value", field));
            Assert.True (Rpc.Bool (s, "InputField_get_Changed", field));
            Assert.True (Rpc.Bool (s, "Toggle_get_Checked", toggle));
            // The slider keeps to its range.
            Assert.Equal (10, Rpc.Float (s, "Slider_get_Value", slider));
            Assert.True (Rpc.Bool (s, "Slider_get_Changed", slider));
            Assert.Equal (1, Rpc.Int (s, "Dropdown_get_SelectedIndex", dropdown));
            Assert.True (Rpc.Bool (s, "Dropdown_get_Changed", dropdown));
            Assert.Equal ("ArgumentOutOfRangeException", s.Fail ("KSA", "Dropdown_set_SelectedIndex", dropdown, Rpc.I (2)).Exception);
            s.Call ("KSA", "Button_Remove", button);
            s.Run (2);
            Assert.DoesNotContain ("Purr", s.Game.Print ());
            s.Client.Dispose ();
            for (int i = 0; i < 60 && s.Game.Print ().Contains ("Kitten panel"); i++)
                s.Run (1);
            Assert.DoesNotContain ("Kitten panel", s.Game.Print ());
        }
    }
}
