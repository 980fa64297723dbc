/*
 * Draws a box as six Unity line renderers: two four-point loops for the faces at the ends of the
 * local y axis, and four two-point lines for the edges joining them. The constructor builds the
 * renderers disabled. Each Update recomputes the eight corners from center, size and rotation in
 * the reference frame. It maps them to world and then view space, and pushes positions, width,
 * color and the first renderer's material to every line. When the frame cannot be drawn in, every
 * line is disabled instead.
 */
using System;
using System.Collections.Generic;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Service.StdLib;
using KRPC.SpaceCenter.ExtensionMethods;
using KRPC.SpaceCenter.Services;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KRPC.Drawing
{
    /// <summary>
    /// A drawing of a cuboid.
    /// </summary>
    [KRPCClass (Service = "Drawing")]
    public class Box : Drawable<Box>
    {
        Vector3d center;
        Vector3d size;
        QuaternionD rotation;
        ColorRGB color;
        float thickness;

        /// <summary>
        /// Unit-cube corners: indices 0-3 have y = -1 and 4-7 have y = +1, and each group of four
        /// is listed in order around its face, so a face loop in strokes walks the face's
        /// perimeter.
        /// </summary>
        static readonly Vector3d[] corners =
        {
            new Vector3d(-1.0, -1.0, -1.0),
            new Vector3d(+1.0, -1.0, -1.0),
            new Vector3d(+1.0, -1.0, +1.0),
            new Vector3d(-1.0, -1.0, +1.0),
            new Vector3d(-1.0, +1.0, -1.0),
            new Vector3d(+1.0, +1.0, -1.0),
            new Vector3d(+1.0, +1.0, +1.0),
            new Vector3d(-1.0, +1.0, +1.0)
        };

        /// <summary>
        /// Each entry lists corner indices for one renderer; the first two close into face loops
        /// and the other four are single edges, so all twelve edges are covered.
        /// </summary>
        static readonly int[][] strokes = {
            new[] { 0, 1, 2, 3 },
            new[] { 4, 5, 6, 7 },
            new[] { 0, 4 },
            new[] { 1, 5 },
            new[] { 2, 6 },
            new[] { 3, 7 }
        };

        /// <summary>
        /// One renderer per stroke, index-aligned with strokes.
        /// </summary>
        readonly LineRenderer[] lines = new LineRenderer [strokes.Length];
        /// <summary>
        /// Reused buffer for one stroke's positions, cleared before each stroke so Update does not
        /// allocate a new list per line.
        /// </summary>
        readonly List<Vector3> points = new List<Vector3> ();
        
        internal Box (Vector3d boxCenter, Vector3d boxSize, QuaternionD boxRotation, ReferenceFrame referenceFrame, bool visible) : base (typeof(LineRenderer))
        {
            // Setup game objects that draw the box edges
            for (var stroke = 0; stroke < lines.Length; stroke++) {
                LineRenderer line;
                // The base class is given the LineRenderer type, so the first stroke uses the
                // component already on the drawing's own game object; the other strokes get child
                // objects.
                if (stroke == 0)
                    line = GameObject.GetComponent<LineRenderer> ();
                else {
                    var lineObject = new GameObject (GameObject.name + ".Edge" + stroke);
                    // Children are parented with worldPositionStays false; their positions are
                    // still given in world space because useWorldSpace is set below.
                    lineObject.transform.SetParent (GameObject.transform, false);
                    line = lineObject.AddComponent<LineRenderer> ();
                }
                line.useWorldSpace = true;
                // Four-point strokes loop back to their first point to close a face; two-point
                // edges do not.
                line.loop = strokes [stroke].Length > 2;
                line.positionCount = strokes [stroke].Length;
                // Lines stay hidden until the first Update has set their positions.
                line.enabled = false;
                lines [stroke] = line;
            }
            
            // Initialize properties
            center = boxCenter;
            size = boxSize;
            rotation = boxRotation;
            ReferenceFrame = referenceFrame;
            Visible = visible;
            // Set through the properties, so these go through CheckExists like any later change.
            Color = new ColorRGB (1f, 1f, 1f);
            Thickness = 0.1f;
        }

        protected override bool CanBeDrawn {
            get { return CanBeDrawnIn (ReferenceFrame); }
        }
        
        public override void Update ()
        {
            // When the reference frame cannot be drawn in, all six lines are hidden rather than
            // left at stale positions.
            if (!CanBeDrawn) {
                foreach (var line in lines)
                    line.enabled = false;
                return;
            }

            // Create points for corners of the box, in worldspace
            var vertices = new Vector3 [corners.Length];
            for (var i = 0; i < corners.Length; i++) {
                var corner = corners [i];
                // Half the size times a ±1 corner gives the offset; for example size (2, 4, 6) and
                // corner (+1, -1, +1) give (1, -2, 3) before rotation, and the rotated offset is
                // added to the center in reference-frame coordinates.
                var relativeCorner = rotation * new Vector3d(0.5*size.x*corner.x, 0.5*size.y*corner.y, 0.5*size.z*corner.z);
                vertices [i] = View.ToView (ReferenceFrame.PositionToWorldSpace (center + relativeCorner));
            }

            // Lines can be drawn from a single renderer, so copy the material from there
            var material = lines [0].sharedMaterial;

            for (var s = 0; s < lines.Length; s++) {
                var line = lines [s];
                
                // Lookup the points for this stroke
                points.Clear ();
                foreach (var i in strokes[s])
                    points.Add (vertices [i]);
                
                // Visible is applied here on every Update, so changing it takes effect at the next
                // Update.
                line.enabled = Visible;
                line.gameObject.layer = View.Layer;
                line.sharedMaterial = material;
                line.SetPositions (points.ToArray ());
                // The width curve is built from the stroke's view-space points, and
                // widthMultiplier then scales it by the thickness.
                line.widthCurve = View.WidthCurve (points);
                line.widthMultiplier = thickness;
                line.startColor = color.ToColor ();
                line.endColor = color.ToColor ();
            }
        }

        /// <summary>
        /// The reference frame that the box is described in.
        /// </summary>
        [KRPCProperty]
        public ReferenceFrame ReferenceFrame { get; set; }

        /// <summary>
        /// The center position.
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> Center {
            get { return center.ToTuple (); }
            set { center = value.ToVector (); }
        }

        /// <summary>
        /// The size on each axis.
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> Size {
            get { return size.ToTuple (); }
            set { size = value.ToVector (); }
        }

        /// <summary>
        /// The rotation.
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double, double> Rotation {
            get { return rotation.ToTuple (); }
            set { rotation = value.ToQuaternion (); }
        }

        /// <summary>
        /// The color.
        /// </summary>
        [KRPCProperty]
        public ColorRGB Color {
            get { return color; }
            set {
                CheckExists();
                color = value;
            }
        }

        /// <summary>
        /// The thickness, in meters.
        /// </summary>
        [KRPCProperty]
        public float Thickness {
            get { return thickness; }
            set {
                CheckExists();
                thickness = value;
            }
        }
    }
}
