/*
 * Adds each kind of shape through the drawing host, checks the points or positions it draws,
 * changes every geometric property with Set, and removes it again so the draw goes empty. Curves
 * are checked by point count, which comes from a fixed number of segments per full turn, and by
 * their distances from the centre. The box is checked by its set of corners, built by Corners and
 * ordered with Key so that the drawn and expected lists line up. Removed shapes are also probed
 * for ObjectDestroyedException.
 */
using System;
using System.Linq;
using System.Numerics;
using Xunit;
using static KRPC.Tests.Wire;

namespace KRPC.Tests
{
    /// <summary>
    /// Each shape kind added, changed and removed by a client, as the host draws it. With the
    /// clock stopped, the planet's frame is world space (the scene is at the planet).
    /// </summary>
    public class ShapeTests
    {
        [Fact]
        public void PolylineRunsThroughItsVerticesUntilRemoved ()
        {
            using (var host = new DrawingHost ()) {
                // The three vertices in the planet frame are drawn unchanged, as an open path on
                // layer 0.
                var line = host.Add ("AddPolyline", List (Vector (0, 0, 0), Vector (100, 0, 0), Vector (100, 50, 0)), host.Frame ("Planet"), Bool (true));
                var drawn = host.Draw ().Single ("Polyline");
                Assert.Equal (new [] { new Vector3 (0, 0, 0), new Vector3 (100, 0, 0), new Vector3 (100, 50, 0) }, drawn.Points);
                Assert.False (drawn.Loop);
                Assert.Equal (0, drawn.Layer);

                // Setting Vertices replaces the whole list.
                host.Set (line, "Polyline.Vertices", List (Vector (0, 0, 0), Vector (0, 0, 100)));
                Assert.Equal (new [] { new Vector3 (0, 0, 0), new Vector3 (0, 0, 100) }, host.Draw ().Single ("Polyline").Points);

                host.Call ("Drawing", "Polyline_Remove", Object (line));
                Assert.Empty (host.Draw ().Items);
                Assert.Equal ("ObjectDestroyedException", host.Fail ("Drawing", "Polyline_set_Color", Object (line), Color (1, 0, 0)));
                // A removed polyline refuses setters and a second removal alike.
                Assert.Equal ("ObjectDestroyedException", host.Fail ("Drawing", "Polyline_Remove", Object (line)));
            }
        }

        [Fact]
        public void CircleIsAClosedRingOfItsCenterNormalAndRadius ()
        {
            using (var host = new DrawingHost ()) {
                // The normal (0, 0, 3) is not of unit length; it only sets the plane, which here
                // is z = 0.
                var circle = host.Add ("AddCircle", Vector (10, 20, 0), Vector (0, 0, 3), Double (50), host.Frame ("Planet"), Bool (true));
                var points = host.Draw ().Single ("Circle").Points;
                // 64 segments a turn give 65 points, the last repeating the first to close the
                // ring.
                Assert.Equal (65, points.Count);
                Assert.Equal (points [0], points [64]);
                Assert.All (points, p => View.Near (50f, Vector3.Distance (new Vector3 (10, 20, 0), p)));
                Assert.All (points, p => Assert.Equal (0f, p.Z));

                host.Set (circle, "Circle.Center", Vector (0, 0, 0));
                host.Set (circle, "Circle.Normal", Vector (1, 0, 0));
                host.Set (circle, "Circle.Radius", Double (5));
                points = host.Draw ().Single ("Circle").Points;
                // With the normal along x, the ring lies in the plane x = 0 around the origin, at
                // radius 5.
                Assert.All (points, p => View.Near (5f, p.Length ()));
                Assert.All (points, p => View.Near (0f, p.X));

                host.Call ("Drawing", "Circle_Remove", Object (circle));
                Assert.Empty (host.Draw ().Items);
            }
        }

        [Fact]
        public void ArcTurnsFromItsStartDirectionThroughItsAngle ()
        {
            using (var host = new DrawingHost ()) {
                // The start direction (2, 0, 0) is used only for its direction: the first point is
                // at radius 10 along x, not 20.
                var arc = host.Add ("AddArc", Vector (0, 0, 0), Vector (0, 0, 1), Vector (2, 0, 0), Double (Math.PI / 2), Double (10), host.Frame ("Planet"), Bool (true));
                var points = host.Draw ().Single ("Arc").Points;
                // A quarter turn is 16 of the 64 segments of a turn, from the start direction
                // towards normal x start.
                Assert.Equal (17, points.Count);
                View.Near (new Vector3 (10, 0, 0), points [0]);
                // Normal × start is z × x = y, so a quarter turn ends at (0, 10, 0).
                View.Near (new Vector3 (0, 10, 0), points [16]);

                // A negative angle turns the other way: -π takes 32 segments and passes (0, -10,
                // 0) at the quarter.
                host.Set (arc, "Arc.Angle", Double (-Math.PI));
                points = host.Draw ().Single ("Arc").Points;
                Assert.Equal (33, points.Count);
                View.Near (new Vector3 (0, -10, 0), points [16]);
                View.Near (new Vector3 (-10, 0, 0), points [32]);

                // A small angle keeps 8 segments; a larger one than a turn is one turn, left open.
                host.Set (arc, "Arc.Angle", Double (0.1));
                // 0.1 rad is about 1 of the 64 segments, which is raised to the minimum of 8,
                // giving 9 points.
                Assert.Equal (9, host.Draw ().Single ("Arc").Points.Count);
                host.Set (arc, "Arc.Angle", Double (10));
                points = host.Draw ().Single ("Arc").Points;
                // 10 rad is more than 2π, so the arc is cut to one turn of 64 segments, and its
                // last point falls back near the first.
                Assert.Equal (65, points.Count);
                View.Near (points [0], points [64]);

                host.Set (arc, "Arc.StartDirection", Vector (0, 1, 0));
                host.Set (arc, "Arc.Normal", Vector (1, 0, 0));
                host.Set (arc, "Arc.Center", Vector (0, 0, 100));
                host.Set (arc, "Arc.Radius", Double (3));
                host.Set (arc, "Arc.Angle", Double (Math.PI / 2));
                points = host.Draw ().Single ("Arc").Points;
                View.Near (new Vector3 (0, 3, 100), points [0]);
                // A normal of x and a start of y give x × y = z, so a quarter turn from (0, 3,
                // 100) ends 3 m further along z, at (0, 0, 103).
                View.Near (new Vector3 (0, 0, 103), points [16]);

                host.Call ("Drawing", "Arc_Remove", Object (arc));
                Assert.Empty (host.Draw ().Items);
            }
        }

        [Fact]
        public void PointKeepsItsSizeOnScreenAndSphereItsRadius ()
        {
            using (var host = new DrawingHost ()) {
                var frame = host.Frame ("Planet");
                var point = host.Add ("AddPoint", Vector (0, 0, 0), frame, Bool (true));
                var sphere = host.Add ("AddSphere", Vector (100, 0, 0), Double (25), frame, Bool (true));
                var drawing = host.Draw ();
                var drawn = drawing.Single ("Point");
                View.Near (Vector3.Zero, drawn.At);
                // A point's diameter is its default size of 8 times the world size of one pixel at
                // its position.
                View.Near (8f * View.PixelSize (Vector3.Zero), drawn.Diameter);
                Assert.Equal (Vector3.One, drawn.Color);
                drawn = drawing.Single ("Sphere");
                View.Near (new Vector3 (100, 0, 0), drawn.At);
                // A sphere's diameter is twice its radius, 2 × 25 = 50, whatever its distance from
                // the camera.
                View.Near (50f, drawn.Diameter);

                // Half as far from the camera, the point is half as big; the sphere is not.
                host.Set (point, "Point.Position", Vector (0, 0, 500));
                host.Set (point, "Point.Size", Float (16));
                host.Set (point, "Point.Color", Color (1, 0, 0));
                host.Set (sphere, "Sphere.Center", Vector (0, 0, 500));
                host.Set (sphere, "Sphere.Radius", Double (5));
                host.Set (sphere, "Sphere.Color", Color (0, 0, 1));
                drawing = host.Draw ();
                drawn = drawing.Single ("Point");
                View.Near (new Vector3 (0, 0, 500), drawn.At);
                // At z = 500 a pixel is half the size, so size 16 gives 16 × ½ = 8 pixel sizes at
                // the origin, the same diameter as before.
                View.Near (8f * View.PixelSize (Vector3.Zero), drawn.Diameter);
                Assert.Equal (new Vector3 (1, 0, 0), drawn.Color);
                drawn = drawing.Single ("Sphere");
                View.Near (new Vector3 (0, 0, 500), drawn.At);
                // A radius of 5 gives a diameter of 10.
                View.Near (10f, drawn.Diameter);
                Assert.Equal (new Vector3 (0, 0, 1), drawn.Color);

                host.Call ("Drawing", "Point_Remove", Object (point));
                host.Call ("Drawing", "Sphere_Remove", Object (sphere));
                Assert.Empty (host.Draw ().Items);
                // Only the sphere is probed after removal; its setter throws
                // ObjectDestroyedException.
                Assert.Equal ("ObjectDestroyedException", host.Fail ("Drawing", "Sphere_set_Color", Object (sphere), Color (1, 1, 1)));
            }
        }

        [Fact]
        public void BoxEdgesSpanItsSizeAroundItsCenterTurnedByItsRotation ()
        {
            using (var host = new DrawingHost ()) {
                // Size (2, 4, 6) is the full extent, so the corners lie 1, 2 and 3 m from the
                // centre (10, 0, 0) along each axis.
                var box = host.Add ("AddBox", Vector (10, 0, 0), Vector (2, 4, 6), Quaternion (0, 0, 0, 1), host.Frame ("Planet"), Bool (true));
                var edges = host.Draw ().Items;
                Assert.Equal (6, edges.Count);
                // The six strokes are two closed 4-point rings for opposite faces and four 2-point
                // lines joining them: 4 + 4 + 4 = 12 edges.
                Assert.Equal (new [] { 2, 2, 2, 2, 4, 4 }, edges.Select (x => x.Points.Count).OrderBy (x => x));
                // Exactly the 4-point strokes are drawn as loops.
                Assert.All (edges, x => Assert.Equal (x.Points.Count == 4, x.Loop));
                // Twelve edges, each joining two corners that differ on one axis only.
                Assert.Equal (Corners (new Vector3 (10, 0, 0), new Vector3 (1, 2, 3)), edges.SelectMany (x => x.Points).Distinct ().OrderBy (Key));

                // A quarter turn about z swaps the x and y extents.
                var s = Math.Sqrt (0.5);
                // The quaternion (0, 0, √½, √½) is a quarter turn about z.
                host.Set (box, "Box.Rotation", Quaternion (0, 0, s, s));
                host.Set (box, "Box.Color", Color (1, 0, 0));
                host.Set (box, "Box.Thickness", Float (0.5f));
                edges = host.Draw ().Items;
                // The drawn corners are deduplicated and sorted with the same Key as the expected
                // ones, so index i pairs the same corner.
                var corners = edges.SelectMany (x => x.Points).Distinct ().OrderBy (Key).ToList ();
                var expected = Corners (new Vector3 (10, 0, 0), new Vector3 (2, 1, 3)).ToList ();
                for (var i = 0; i < 8; i++)
                    View.Near (expected [i], corners [i]);
                Assert.All (edges, x => Assert.All (x.Colors, c => Assert.Equal (new Vector3 (1, 0, 0), c.Item1)));
                // Each stroke's width is the thickness times View.SizeAt at its first point.
                Assert.All (edges, x => View.Near (0.5f * View.SizeAt (x.Points [0]), x.Width));

                host.Call ("Drawing", "Box_Remove", Object (box));
                Assert.Empty (host.Draw ().Items);
            }
        }

        [Fact]
        public void OrbitPathDrawsTheWholeOrbitClosed ()
        {
            using (var host = new DrawingHost ()) {
                // A new orbit path is whole until an anomaly is set.
                var path = host.Add ("AddOrbitPath", host.Orbit ("Moon"), Bool (true));
                Assert.True (ToBool (host.Get (path, "OrbitPath.WholeOrbit")));
                var points = host.Draw ().Single ("OrbitPath").Points;
                // 256 points a turn, and the first again to close it.
                Assert.Equal (257, points.Count);
                Assert.Equal (points [0], points [256]);
                // The moon's orbit about the planet (at the origin): a = 12000 km, e = 0.05.
                View.Near (11.4e6f, points.Min (p => p.Length ()), 100f);
                View.Near (12.6e6f, points.Max (p => p.Length ()), 100f);

                host.Call ("Drawing", "OrbitPath_Remove", Object (path));
                Assert.Empty (host.Draw ().Items);
            }
        }

        [Fact]
        public void OrbitPathBetweenTwoAnomaliesIsOpen ()
        {
            using (var host = new DrawingHost ()) {
                var path = host.Add ("AddOrbitPath", host.Orbit ("Moon"), Bool (true));
                // Setting either anomaly draws only the part between them.
                host.Set (path, "OrbitPath.EndTrueAnomaly", Double (Math.PI));
                // Setting only the end clears WholeOrbit, and the path starts at anomaly 0, which
                // is periapsis.
                Assert.False (ToBool (host.Get (path, "OrbitPath.WholeOrbit")));
                var points = host.Draw ().Single ("OrbitPath").Points;
                // Half a turn is 128 segments, from periapsis to apoapsis.
                Assert.Equal (129, points.Count);
                View.Near (11.4e6f, points [0].Length (), 20f);
                View.Near (12.6e6f, points [128].Length (), 20f);

                // From 3 to -3 (a turn less, the same anomaly) runs forwards through the
                // apoapsis: 2pi - 6 rad, 12 segments.
                host.Set (path, "OrbitPath.WholeOrbit", Bool (true));
                // Setting the start clears the WholeOrbit that was just set to true.
                host.Set (path, "OrbitPath.StartTrueAnomaly", Double (3));
                Assert.False (ToBool (host.Get (path, "OrbitPath.WholeOrbit")));
                // -3 - 2π is the same angle as 2π - 3 ≈ 3.283, so the path runs forward 0.283 rad.
                // At 256 segments a turn that is about 11.5 segments, drawn as 12.
                host.Set (path, "OrbitPath.EndTrueAnomaly", Double (-3 - 2 * Math.PI));
                points = host.Draw ().Single ("OrbitPath").Points;
                Assert.Equal (13, points.Count);
                // Every point lies near apoapsis, at true anomaly π.
                Assert.All (points, p => Assert.True (p.Length () > 12.59e6f));

                host.Set (path, "OrbitPath.WholeOrbit", Bool (true));
                // Setting WholeOrbit back to true draws the full 257-point ring again.
                Assert.Equal (257, host.Draw ().Single ("OrbitPath").Points.Count);
            }
        }

        /// <summary>
        /// Builds the eight corners at centre ± half on each axis, ordered by Key so they can be
        /// compared with the drawn corners.
        /// </summary>
        static Vector3[] Corners (Vector3 center, Vector3 half)
        {
            return (from x in new [] { -1, 1 } from y in new [] { -1, 1 } from z in new [] { -1, 1 }
                    select center + new Vector3 (x, y, z) * half).OrderBy (Key).ToArray ();
        }

        static float Key (Vector3 v)
        {
            // Rounds each component and weights x by 10000, y by 100 and z by 1, so sorting
            // follows x, then y, then z while |z| < 50 and |100y + z| < 5000. For example, (9, -2,
            // 3) gives 90000 - 200 + 3 = 89803.
            return (float)Math.Round (v.X) * 10000f + (float)Math.Round (v.Y) * 100f + (float)Math.Round (v.Z);
        }
    }
}
