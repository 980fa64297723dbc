/*
 * Exercises the drawing service through a host: images are added from encoded bytes and report
 * their size, and map markers are created in a frame, restyled with setters and read back from
 * each draw. Each test opens its own host, adds objects by procedure name to get an id, then
 * alternates Set or Call with Draw, so each assertion sees the result of the calls before it. Bad
 * input is checked by the exception type name that Fail returns, followed by a check that the
 * stored values and the drawn output did not change.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text;
using Xunit;
using static KRPC.Tests.Wire;

namespace KRPC.Tests
{
    /// <summary>
    /// Images made from PNG bytes, and map markers with their icons and images, in the map view.
    /// </summary>
    public class MapTests
    {
        /// <summary>
        /// A PNG file of 3 x 2 red pixels.
        /// </summary>
        static readonly byte[] png = Convert.FromBase64String ("iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAEUlEQVR4nGP4z8DwH4YZkDkAm34L9XKwuTwAAAAASUVORK5CYII=");

        // MapMarkerIcon values, in the order the service declares them.
        const int periapsis = 3, ship = 12;

        [Fact]
        public void ImageFromPngBytesHasItsWidthAndHeight ()
        {
            // Each test builds a fresh host and disposes of it at the end of the using block, so
            // no image or marker carries over into the next test.
            using (var host = new DrawingHost ()) {
                // Add takes a procedure name and its encoded arguments and returns the new
                // object's id, which later Get, Set and Call use.
                var image = host.Add ("AddImage", Bytes (png));
                Assert.Equal (3, ToInt (host.Get (image, "Image.Width")));
                Assert.Equal (2, ToInt (host.Get (image, "Image.Height")));

                // After Image_Remove even a plain getter on the same id throws
                // ObjectDestroyedException, so a removed id can't be used again.
                host.Call ("Drawing", "Image_Remove", Object (image));
                Assert.Equal ("ObjectDestroyedException", host.Fail ("Drawing", "Image_get_Width", Object (image)));
            }
        }

        [Fact]
        public void MapMarkerShowsItsCaptionColourIconOrImage ()
        {
            using (var host = new DrawingHost ()) {
                // The arguments run position, reference frame, icon, caption and visible. Creation
                // works outside the map view; only the setter below is refused there.
                var marker = host.Add ("AddMapMarker", Vector (6000, 0, 0), host.Frame ("Planet"), Encode.SInt32 (ship), Encode.String ("Base"), Bool (true));
                // Its members answer in the map view only.
                Assert.Equal ("GameSceneException", host.Fail ("Drawing", "MapMarker_set_Caption", Object (marker), Encode.String ("Camp")));

                // With the map view on, the marker is drawn as one MapMarker item. Its position is
                // in scaled space, so (6000, 0, 0) in the planet frame lands at 6000 / 6000 = (1,
                // 0, 0).
                host.ShowMap (true);
                var node = host.Draw ().Single ("MapMarker");
                Assert.Equal ("Base", node.Text);
                // The ship icon is drawn under the name icon 300 rather than its value 12, while
                // periapsis further down is drawn as icon 3; the test pins both names.
                Assert.Equal ("icon 300", node.Icon);
                // With no colour given, the marker is white.
                Assert.Equal (Vector3.One, node.Color);
                View.Near (new Vector3 (1, 0, 0), node.At);

                host.Set (marker, "MapMarker.Caption", Encode.String ("Camp"));
                host.Set (marker, "MapMarker.Color", Color (0, 1, 0));
                host.Set (marker, "MapMarker.Icon", Encode.SInt32 (periapsis));
                host.Set (marker, "MapMarker.Position", Vector (0, 12000, 0));
                node = host.Draw ().Single ("MapMarker");
                Assert.Equal ("Camp", node.Text);
                Assert.Equal (new Vector3 (0, 1, 0), node.Color);
                Assert.Equal ("icon 3", node.Icon);
                // Position (0, 12000, 0) scales down the same way, to (0, 2, 0).
                View.Near (new Vector3 (0, 2, 0), node.At);

                // An image overrides the icon until it is removed.
                var image = host.Add ("AddImage", Bytes (png));
                host.Set (marker, "MapMarker.Image", Object (image));
                Assert.Equal ("image 3x2", host.Draw ().Single ("MapMarker").Icon);
                // Removing the image the marker points at does not break the marker: the next draw
                // falls back to the icon set earlier.
                host.Call ("Drawing", "Image_Remove", Object (image));
                Assert.Equal ("icon 3", host.Draw ().Single ("MapMarker").Icon);

                // Hiding drops the marker from the draw entirely, and showing it again restores
                // exactly one item.
                host.Set (marker, "MapMarker.Visible", Bool (false));
                Assert.Empty (host.Draw ().Items);
                host.Set (marker, "MapMarker.Visible", Bool (true));
                Assert.Single (host.Draw ().Items);

                host.Call ("Drawing", "MapMarker_Remove", Object (marker));
                Assert.Empty (host.Draw ().Items);
                Assert.Equal ("ObjectDestroyedException", host.Fail ("Drawing", "MapMarker_set_Icon", Object (marker), Encode.SInt32 (ship)));
                // A second remove is not a no-op: it throws the same ObjectDestroyedException as
                // any other member of a removed marker.
                Assert.Equal ("ObjectDestroyedException", host.Fail ("Drawing", "MapMarker_Remove", Object (marker)));
            }
        }

        [Fact]
        public void BytesThatAreNoImageAndUnknownIconsAreRejected ()
        {
            using (var host = new DrawingHost ()) {
                // Plain text is refused with ArgumentException, the same type that every rejected
                // image byte array gets here.
                Assert.Equal ("ArgumentException", host.Fail ("Drawing", "AddImage", Bytes (Encoding.ASCII.GetBytes ("not an image"))));
                // Only PNG or JPEG: not a bitmap, which the decoder could read.
                Assert.Equal ("ArgumentException", host.Fail ("Drawing", "AddImage", Bytes (Convert.FromBase64String ("Qk06AAAAAAAAADYAAAAoAAAAAQAAAAEAAAABABgAAAAAAAQAAAATCwAAEwsAAAAAAAAAAAAAAAD/AA=="))));
                // A PNG signature that no image follows fails in the decoder.
                Assert.Equal ("ArgumentException", host.Fail ("Drawing", "AddImage", Bytes (png.Take (16).ToArray ())));

                host.ShowMap (true);
                var frame = host.Frame ("Planet");
                // Icon 99 lies outside the icon values and the add throws
                // ArgumentOutOfRangeException. The empty draw that follows shows that no half-made
                // marker is left behind.
                Assert.Equal ("ArgumentOutOfRangeException", host.Fail ("Drawing", "AddMapMarker", Vector (0, 0, 0), frame, Encode.SInt32 (99), Encode.String ("x"), Bool (true)));
                Assert.Empty (host.Draw ().Items);

                var marker = host.Add ("AddMapMarker", Vector (0, 0, 0), frame, Encode.SInt32 (ship), Encode.String ("x"), Bool (true));
                // A rejected icon of -1 leaves the stored icon at ship, both in the getter and in
                // what is drawn.
                Assert.Equal ("ArgumentOutOfRangeException", host.Fail ("Drawing", "MapMarker_set_Icon", Object (marker), Encode.SInt32 (-1)));
                Assert.Equal (ship, ToInt (host.Get (marker, "MapMarker.Icon")));
                Assert.Equal ("icon 300", host.Draw ().Single ("MapMarker").Icon);
            }
        }

        [Fact]
        public void PlanesWithAZeroNormalOrAParallelStartAreRejected ()
        {
            using (var host = new DrawingHost ()) {
                // The circle and arc lie in the z = 0 plane of the planet frame. Their drawn
                // points are kept so they can be compared after the rejected setters.
                var frame = host.Frame ("Planet");
                var circle = host.Add ("AddCircle", Vector (0, 0, 0), Vector (0, 0, 1), Double (10), frame, Bool (true));
                var arc = host.Add ("AddArc", Vector (0, 0, 0), Vector (0, 0, 1), Vector (1, 0, 0), Double (1), Double (10), frame, Bool (true));
                var before = host.Draw ().Items.Select (x => x.Points).ToList ();

                Assert.Equal ("ArgumentException", host.Fail ("Drawing", "Circle_set_Normal", Object (circle), Vector (0, 0, 0)));
                Assert.Equal ("ArgumentException", host.Fail ("Drawing", "Arc_set_Normal", Object (arc), Vector (0, 0, 0)));
                // A start direction of (0, 0, -2) lies along the normal (0, 0, 1), so no plane is
                // spanned. A normal of (3, 0, 0) is parallel to the start (1, 0, 0) for the same
                // reason.
                Assert.Equal ("ArgumentException", host.Fail ("Drawing", "Arc_set_StartDirection", Object (arc), Vector (0, 0, -2)));
                Assert.Equal ("ArgumentException", host.Fail ("Drawing", "Arc_set_Normal", Object (arc), Vector (3, 0, 0)));
                // Each failing setter must leave the old value in place. This is checked through
                // the getters and by comparing every drawn point list with the list from before.
                Assert.Equal (new Vector3 (0, 0, 1), ToVector (host.Get (circle, "Circle.Normal")));
                Assert.Equal (new Vector3 (1, 0, 0), ToVector (host.Get (arc, "Arc.StartDirection")));
                Assert.Equal (before, host.Draw ().Items.Select (x => x.Points));

                // Made with such a plane, a shape draws nothing.
                host.Add ("AddCircle", Vector (0, 0, 0), Vector (0, 0, 0), Double (10), frame, Bool (true));
                host.Add ("AddArc", Vector (0, 0, 0), Vector (0, 0, 1), Vector (0, 0, 1), Double (1), Double (10), frame, Bool (true));
                // The count stays at the 2 items of the first circle and arc, so the new shapes
                // were accepted but add nothing to the draw.
                Assert.Equal (2, host.Draw ().Items.Count);
            }
        }
    }
}
