/*
 * Checks how the drawing host turns a path's style settings into drawn items: colour keys, arrow
 * heads drawn as items of their own, dashed point lists, labels, camera-scaled widths, visibility,
 * reference frames, a running clock and the map view. Polylines are made through Line in the
 * planet frame, then restyled with Set and drawn again, so each assertion checks the latest draw.
 * Sizes that depend on the camera are computed from View.SizeAt and View.PixelSize rather than
 * fixed, and are compared within View.Near tolerances.
 */
using System;
using System.Linq;
using System.Numerics;
using Google.Protobuf;
using Xunit;
using static KRPC.Tests.Wire;

namespace KRPC.Tests
{
    /// <summary>
    /// The looks of a path (colours, arrows, dashes, label, thickness), whether a shape is
    /// visible, and where it is drawn: its reference frame and the view.
    /// </summary>
    public class PathStyleTests
    {
        /// <summary>
        /// Pure RGB colours, in the form the drawn colour keys report them, for comparing with
        /// Item1 of each key.
        /// </summary>
        static readonly Vector3 red = new Vector3 (1, 0, 0), green = new Vector3 (0, 1, 0), blue = new Vector3 (0, 0, 1);

        /// <summary>
        /// Adds a visible polyline through the given encoded vertices in the planet frame, which is
        /// world space while the clock is stopped, and returns its id.
        /// </summary>
        static ulong Line (DrawingHost host, params ByteString[] vertices)
        {
            return host.Add ("AddPolyline", List (vertices), host.Frame ("Planet"), Bool (true));
        }

        [Fact]
        public void ColorsMakeAnEvenGradient ()
        {
            using (var host = new DrawingHost ()) {
                var line = Line (host, Vector (-50, 0, 0), Vector (50, 0, 0));
                // A new line has a single white colour key.
                Assert.Equal (Vector3.One, host.Draw ().Single ("Polyline").Colors.Single ().Item1);

                // Three colours are spread evenly over the line's length: the keys sit at 0, 0.5
                // and 1, that is 1 / (3 - 1) apart.
                host.Set (line, "Polyline.Colors", List (Color (1, 0, 0), Color (0, 1, 0), Color (0, 0, 1)));
                var keys = host.Draw ().Single ("Polyline").Colors;
                Assert.Equal (new [] { red, green, blue }, keys.Select (x => x.Item1));
                Assert.Equal (new [] { 0f, 0.5f, 1f }, keys.Select (x => x.Item2));
                // The single-colour getter reports the first colour of the gradient.
                Assert.Equal (Color (1, 0, 0), host.Get (line, "Polyline.Color"));

                // One to eight colours; the line keeps its gradient otherwise.
                Assert.Equal ("ArgumentException", host.Fail ("Drawing", "Polyline_set_Colors", Object (line), List ()));
                // Nine colours are one over the limit of eight and fail like the empty list; the
                // gradient drawn afterwards still has its 3 keys.
                Assert.Equal ("ArgumentException", host.Fail ("Drawing", "Polyline_set_Colors", Object (line), List (Enumerable.Repeat (Color (1, 1, 1), 9).ToArray ())));
                Assert.Equal (3, host.Draw ().Single ("Polyline").Colors.Count);

                // Setting Color replaces the whole gradient with one key of that colour.
                host.Set (line, "Polyline.Color", Color (0, 1, 0));
                Assert.Equal (green, host.Draw ().Single ("Polyline").Colors.Single ().Item1);
            }
        }

        [Fact]
        public void ArrowHeadsPointAtTheEndsAndShrinkToFit ()
        {
            using (var host = new DrawingHost ()) {
                // A 100 m line from the origin along x, red at the start and blue at the end, so
                // each head's colour shows which end it belongs to.
                var line = Line (host, Vector (0, 0, 0), Vector (100, 0, 0));
                host.Set (line, "Polyline.Colors", List (Color (1, 0, 0), Color (0, 0, 1)));
                host.Set (line, "Polyline.StartArrow", Bool (true));
                host.Set (line, "Polyline.EndArrow", Bool (true));
                var drawing = host.Draw ();
                // The heads are separate items named Polyline.StartArrow and Polyline.EndArrow,
                // while the path keeps the name Polyline.
                var start = drawing.Single ("Polyline.StartArrow");
                var end = drawing.Single ("Polyline.EndArrow");
                var path = drawing.Single ("Polyline");
                // Each head runs from its base, where the line now ends, to the tip, 8 thickness
                // sizes long, tapering from half its length, in the colour of its end.
                var startLength = 8f * 0.1f * View.SizeAt (Vector3.Zero);
                // With the default thickness of 0.1, a head is 8 × 0.1 = 0.8 sizes long at the
                // origin. For example, if SizeAt gave 10 there, the base would sit at (8, 0, 0)
                // and the tip at the origin.
                View.Near (new Vector3 (startLength, 0, 0), start.Points [0]);
                View.Near (Vector3.Zero, start.Points [1]);
                View.Near (new Vector3 (100, 0, 0), end.Points [1]);
                // The base width is half the head's length, and the tip narrows to zero.
                View.Near (0.5f * startLength, start.Width);
                Assert.Equal (0f, start.EndWidth);
                Assert.All (start.Colors, x => Assert.Equal (red, x.Item1));
                Assert.All (end.Colors, x => Assert.Equal (blue, x.Item1));
                // The path itself is shortened so that it runs only between the two bases, not
                // through the tips.
                Assert.Equal (new [] { start.Points [0], end.Points [0] }, path.Points);

                // ArrowSize scales the head length, so size 2 puts the start base twice as far
                // along.
                host.Set (line, "Polyline.ArrowSize", Float (2));
                View.Near (new Vector3 (2f * startLength, 0, 0), host.Draw ().Single ("Polyline.StartArrow").Points [0]);

                // Heads longer than the line shrink alike until they meet, here about halfway.
                host.Set (line, "Polyline.Vertices", List (Vector (0, 0, 0), Vector (10, 0, 0)));
                drawing = host.Draw ();
                // On a 10 m line both heads shrink to about 5 m and meet in the middle; the looser
                // 1e-2 tolerance allows for the shrinking.
                View.Near (new Vector3 (5, 0, 0), drawing.Single ("Polyline.StartArrow").Points [0], 1e-2f);
                View.Near (new Vector3 (5, 0, 0), drawing.Single ("Polyline.EndArrow").Points [0], 1e-2f);

                host.Set (line, "Polyline.StartArrow", Bool (false));
                drawing = host.Draw ();
                // Turning the start arrow off removes its item, and the path runs from the origin
                // again.
                Assert.Empty (drawing.Named ("Polyline.StartArrow"));
                Assert.Equal (Vector3.Zero, drawing.Single ("Polyline").Points [0]);
            }
        }

        [Fact]
        public void DashesBreakEachRunEvenlyAndKeepTheCorners ()
        {
            using (var host = new DrawingHost ()) {
                // Two runs of 200 m each, the second turning a corner and going up along y.
                var line = Line (host, Vector (0, 0, 0), Vector (200, 0, 0), Vector (200, 200, 0));
                host.Set (line, "Polyline.Dashed", Bool (true));
                var drawn = host.Draw ().Single ("Polyline");
                // Dashing is carried as a flag on the single drawn item, not as separate segments.
                Assert.True (drawn.Dashed);
                // A dash and a gap are each 4 thickness sizes long, a whole number to each run.
                var first = (int)Math.Round (200f / (8f * 0.1f * View.SizeAt (new Vector3 (100, 0, 0))));
                // A dash and its gap together are 8 × 0.1 sizes, measured at each run's midpoint.
                // So the first run holds round(200 / (0.8 × SizeAt(100, 0, 0))) pairs, and the
                // second is measured at its own midpoint, (200, 100, 0).
                var second = (int)Math.Round (200f / (8f * 0.1f * View.SizeAt (new Vector3 (200, 100, 0))));
                // There is one point per dash-and-gap pair on each run, plus the start point. The
                // corner is kept as point number first, so no pair straddles it.
                Assert.Equal (first + second + 1, drawn.Points.Count);
                Assert.Equal (new Vector3 (200, 0, 0), drawn.Points [first]);
                // Along the first run the points are evenly spaced, 200 / first metres apart.
                for (var i = 0; i < first; i++)
                    View.Near (new Vector3 (200f * (i + 1) / first, 0, 0), drawn.Points [i + 1], 1e-2f);
                Assert.Equal (new Vector3 (200, 200, 0), drawn.Points.Last ());

                host.Set (line, "Polyline.Dashed", Bool (false));
                drawn = host.Draw ().Single ("Polyline");
                Assert.False (drawn.Dashed);
                // Switching dashes off restores the three original vertices.
                Assert.Equal (3, drawn.Points.Count);
            }
        }

        [Fact]
        public void LabelSitsHalfwayAlongInTheMiddleColour ()
        {
            using (var host = new DrawingHost ()) {
                // The path is 200 m long, so halfway is 100 m along, which is the corner at (100,
                // 0, 0).
                var line = Line (host, Vector (0, 0, 0), Vector (100, 0, 0), Vector (100, 100, 0));
                host.Set (line, "Polyline.Colors", List (Color (1, 0, 0), Color (0, 0, 1)));
                // No label is drawn until one is set.
                Assert.Empty (host.Draw ().Named ("Polyline.Label"));

                host.Set (line, "Polyline.Label", Encode.String ("Hi"));
                var label = host.Draw ().Single ("Polyline.Label");
                Assert.Equal ("Hi", label.Text);
                View.Near (new Vector3 (100, 0, 0), label.At);
                // The label takes the gradient's colour at its position: halfway between red and
                // blue gives (0.5, 0, 0.5).
                Assert.Equal (new Vector3 (0.5f, 0, 0.5f), label.Color);
                // Its scale follows View.SizeAt where it stands, so it keeps a steady size on
                // screen.
                View.Near (View.SizeAt (label.At), label.Scale);

                // Setting the empty string removes the label item.
                host.Set (line, "Polyline.Label", Encode.String (""));
                Assert.Empty (host.Draw ().Named ("Polyline.Label"));
            }
        }

        [Fact]
        public void ThicknessScalesTheWidthAlongTheLine ()
        {
            using (var host = new DrawingHost ()) {
                // The line runs straight away along z, so its two ends lie at different distances
                // from the camera and get different widths.
                var line = Line (host, Vector (0, 0, 0), Vector (0, 0, 500));
                var drawn = host.Draw ().Single ("Polyline");
                // The default width at the start is 0.1 times View.SizeAt at the start point.
                View.Near (0.1f * View.SizeAt (Vector3.Zero), drawn.Width);

                host.Set (line, "Polyline.Thickness", Float (0.5f));
                drawn = host.Draw ().Single ("Polyline");
                // Half as far from the camera, the end is half as wide.
                View.Near (0.5f * View.SizeAt (Vector3.Zero), drawn.Width);
                // Width and EndWidth are each the thickness times SizeAt at that end, so they
                // differ even though the line has one thickness.
                View.Near (0.5f * View.SizeAt (new Vector3 (0, 0, 500)), drawn.EndWidth);
            }
        }

        [Fact]
        public void VisibleHidesAndShowsEveryShapeKind ()
        {
            using (var host = new DrawingHost ()) {
                var frame = host.Frame ("Planet");
                var hidden = Bool (false);
                // Every kind is made hidden and paired with the prefix its property names use.
                var shapes = new [] {
                    Tuple.Create ("Point", host.Add ("AddPoint", Vector (0, 0, 0), frame, hidden)),
                    Tuple.Create ("Sphere", host.Add ("AddSphere", Vector (0, 0, 0), Double (1), frame, hidden)),
                    Tuple.Create ("Polyline", Styled (host, "Polyline", host.Add ("AddPolyline", List (Vector (0, 0, 0), Vector (9, 0, 0)), frame, hidden))),
                    Tuple.Create ("Circle", Styled (host, "Circle", host.Add ("AddCircle", Vector (0, 0, 0), Vector (0, 0, 1), Double (1), frame, hidden))),
                    Tuple.Create ("Arc", Styled (host, "Arc", host.Add ("AddArc", Vector (0, 0, 0), Vector (0, 0, 1), Vector (1, 0, 0), Double (1), Double (1), frame, hidden))),
                    Tuple.Create ("OrbitPath", Styled (host, "OrbitPath", host.Add ("AddOrbitPath", host.Orbit ("Moon"), hidden))),
                    Tuple.Create ("Box", host.Add ("AddBox", Vector (0, 0, 0), Vector (1, 1, 1), Quaternion (0, 0, 0, 1), frame, hidden))
                };
                // Nothing is drawn while every shape is hidden, including the labels and arrow
                // heads added by Styled.
                Assert.Empty (host.Draw ().Items);

                foreach (var shape in shapes)
                    host.Set (shape.Item2, shape.Item1 + ".Visible", Bool (true));
                // The point and the sphere draw one item each. Each of the four paths draws
                // itself, two heads and a label, and the box draws six strokes: 2 + 16 + 6 = 24
                // items.
                var drawing = host.Draw ();
                foreach (var shape in shapes)
                    Assert.NotEmpty (drawing.Named (shape.Item1));
                // The paths with their heads and labels, and the box's six strokes.
                Assert.Equal (2 + 4 * 4 + 6, drawing.Items.Count);

                // Hiding again must take the heads and labels away with their paths, leaving an
                // empty draw.
                foreach (var shape in shapes)
                    host.Set (shape.Item2, shape.Item1 + ".Visible", Bool (false));
                Assert.Empty (host.Draw ().Items);
            }
        }

        /// <summary>
        /// Gives the path a label and both arrow heads, which must hide and show with it.
        /// </summary>
        static ulong Styled (DrawingHost host, string type, ulong path)
        {
            // The property names are built from the type prefix, as in Circle.Label.
            host.Set (path, type + ".Label", Encode.String ("label"));
            host.Set (path, type + ".StartArrow", Bool (true));
            host.Set (path, type + ".EndArrow", Bool (true));
            return path;
        }

        [Fact]
        public void ShapesAreDrawnInTheirReferenceFrame ()
        {
            using (var host = new DrawingHost ()) {
                // The origin of the moon frame is the moon's centre, so shapes placed at that
                // origin are drawn about 12000 km away.
                var moon = host.Frame ("Moon");
                var point = host.Add ("AddPoint", Vector (0, 0, 0), moon, Bool (true));
                var line = host.Add ("AddPolyline", List (Vector (0, 0, 0), Vector (0, 0, 1e5)), moon, Bool (true));
                var box = host.Add ("AddBox", Vector (0, 0, 0), Vector (2, 2, 2), Quaternion (0, 0, 0, 1), moon, Bool (true));
                var drawing = host.Draw ();
                var center = drawing.Single ("Point").At;
                // The moon is about 12000 km from the planet, where the scene is.
                Assert.InRange (center.Length (), 11.4e6f, 12.6e6f);
                var points = drawing.Single ("Polyline").Points;
                // The 20 m tolerance allows for the large coordinates, and also covers the box's
                // first corner, which lies about 1.7 m from the centre.
                View.Near (center, points [0], 20f);
                View.Near (center + new Vector3 (0, 0, 1e5f), points [1], 20f);
                View.Near (center, drawing.Single ("Box").Points [0], 20f);

                var planet = host.Frame ("Planet");
                // Each shape's frame can be changed after creation, and the getter returns the
                // same encoded frame that was set.
                host.Set (point, "Point.ReferenceFrame", planet);
                host.Set (line, "Polyline.ReferenceFrame", planet);
                host.Set (box, "Box.ReferenceFrame", planet);
                Assert.Equal (planet, host.Get (line, "Polyline.ReferenceFrame"));
                drawing = host.Draw ();
                Assert.Equal (Vector3.Zero, drawing.Single ("Point").At);
                Assert.Equal (new [] { Vector3.Zero, new Vector3 (0, 0, 1e5f) }, drawing.Single ("Polyline").Points);
                // In the planet frame the box's first point is its corner, at minus half of its 2
                // m size on each axis.
                Assert.Equal (new Vector3 (-1, -1, -1), drawing.Single ("Box").Points [0]);
            }
        }

        [Fact]
        public void ShapesTurnWithTheirFrameAsTheClockRuns ()
        {
            const double step = 100.0;
            // This host moves its clock on by step seconds at each draw, so the planet frame turns
            // under the shapes.
            using (var host = new DrawingHost (step)) {
                host.Add ("AddPolyline", List (Vector (1000, 0, 0), Vector (2000, 0, 0)), host.Frame ("Planet"), Bool (true));
                // Two draws check the turn at two successive frame counts.
                for (var i = 0; i < 2; i++) {
                    var drawing = host.Draw ();
                    // The planet turns about z once in 21549.425 s; each frame moves the clock on.
                    var angle = 2.0 * Math.PI * drawing.Frame * step / 21549.425;
                    // When Frame is 1 the angle is 2π × 100 / 21549.425, about 0.0292 rad, so the
                    // vertex starting at (1000, 0, 0) moves to about (999.6, 29.2, 0).
                    var turned = new Vector3 ((float)Math.Cos (angle), (float)Math.Sin (angle), 0f);
                    var points = drawing.Single ("Polyline").Points;
                    // Both vertices turn by the same angle about z, so the line keeps its length.
                    View.Near (1000f * turned, points [0], 1e-2f);
                    View.Near (2000f * turned, points [1], 1e-2f);
                }
            }
        }

        [Fact]
        public void MapViewDrawsInScaledSpaceOnTheMapCameraLayer ()
        {
            using (var host = new DrawingHost ()) {
                var frame = host.Frame ("Planet");
                // A 6000 m line and a sphere of radius 6000 m placed 12000 m up y, both shrunk by
                // the same factor in the map view.
                host.Add ("AddPolyline", List (Vector (0, 0, 0), Vector (6000, 0, 0)), frame, Bool (true));
                host.Add ("AddSphere", Vector (0, 12000, 0), Double (6000), frame, Bool (true));
                host.ShowMap (true);
                var drawing = host.Draw ();
                var line = drawing.Single ("Polyline");
                var sphere = drawing.Single ("Sphere");
                // Scaled space is world space shrunk 6000 times.
                Assert.Equal (new [] { Vector3.Zero, new Vector3 (1, 0, 0) }, line.Points);
                // 12000 / 6000 puts the sphere at (0, 2, 0), and its 12000 m diameter becomes 2.
                View.Near (new Vector3 (0, 2, 0), sphere.At);
                View.Near (2f, sphere.Diameter);
                // Shapes in the map view are drawn on layer 10; in the flight view they stay on
                // layer 0.
                Assert.Equal (10, line.Layer);
                Assert.Equal (10, sphere.Layer);

                host.ShowMap (false);
                drawing = host.Draw ();
                // Leaving the map view returns the shapes to world coordinates and layer 0.
                Assert.Equal (new Vector3 (6000, 0, 0), drawing.Single ("Polyline").Points [1]);
                Assert.Equal (0, drawing.Single ("Sphere").Layer);
            }
        }
    }
}
