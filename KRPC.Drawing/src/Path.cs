/*
 * Draws a path of view-space points on a LineRenderer, with optional arrowheads on two child
 * LineRenderers and an optional text label on a child TextMesh. Each Update gets world points from
 * the subclass through WorldPoints and maps them with View.ToView into the reused points list. It
 * then closes the loop when Closed, places the label, trims the ends for the arrowheads,
 * optionally splits runs into dashes, and hands the result to the renderer. Most client properties
 * only store state for the next Update, but Colors and Thickness also write to the renderer at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.Utils;
using KRPC.SpaceCenter;
using KRPC.SpaceCenter.ExtensionMethods;
using KRPC.Service.Attributes;
using KRPC.Service.StdLib;
using UnityEngine;

namespace KRPC.Drawing
{
    public abstract class Path<T> : Drawable<T>
    {
        const float arrowWidth = 4f;

        /// <summary>
        /// Upper bound checked by the Colors setter; a path always has between one and this many
        /// colors.
        /// </summary>
        const int maxColors = 8;

        /// <summary>
        /// One dash and one gap are each this many thicknesses long, before scaling by View.SizeAt;
        /// see DashPeriod.
        /// </summary>
        const float dashLength = 4f;

        /// <summary>
        /// A turn between consecutive segments larger than this many degrees ends a dash run, so
        /// dashes restart at corners instead of bending round them.
        /// </summary>
        const float cornerAngle = 30f;

        /// <summary>
        /// Caps the number of break points a single dash run can add, however long the run is.
        /// </summary>
        const int maxDashes = 4096;

        /// <summary>
        /// Shared by every path and created once, on first use of DashTexture.
        /// </summary>
        static Texture2D dashTexture;

        readonly LineRenderer renderer, startHead, endHead;

        readonly TextMesh label;

        readonly MeshRenderer labelRenderer;

        /// <summary>
        /// Created lazily by DrawHead to match the main renderer's shader, and owned by this path,
        /// so Destroy releases it.
        /// </summary>
        Material headMaterial;

        /// <summary>
        /// Rebuilt on every Update, then shortened in place by TrimStart and Dash before it is sent
        /// to the renderer.
        /// </summary>
        readonly List<Vector3> points = new List<Vector3> ();

        /// <summary>
        /// Never empty after construction, because the constructor sets Color, so Update can index
        /// the first and last entries.
        /// </summary>
        IList<ColorRGB> colors;

        string labelText = string.Empty;

        float thickness;

        float arrowSize = 1f;

        protected Path ()
            : base (typeof(LineRenderer))
        {
            renderer = GameObject.GetComponent<LineRenderer> ();
            renderer.useWorldSpace = true;
            renderer.positionCount = 0;
            startHead = CreateHead ("StartArrow");
            endHead = CreateHead ("EndArrow");
            var labelObject = new GameObject (GameObject.name + ".Label");
            labelObject.transform.SetParent (GameObject.transform, false);
            label = labelObject.AddComponent<TextMesh> ();
            label.text = string.Empty;
            label.fontSize = 12;
            label.anchor = TextAnchor.LowerCenter;
            labelRenderer = labelObject.GetComponent<MeshRenderer> ();
            label.font = Resources.GetBuiltinResource<Font> ("Arial.ttf");
            labelRenderer.material = label.font.material;
            labelRenderer.enabled = false;
            // Color must be set before Update runs, because Update reads colors for the
            // arrowheads.
            Color = new ColorRGB (1f, 1f, 1f);
            Thickness = 0.1f;
        }

        /// <summary>
        /// Heads get exactly two positions, base and tip, and start disabled until Update decides
        /// whether StartArrow or EndArrow is on.
        /// </summary>
        LineRenderer CreateHead (string name)
        {
            var headObject = new GameObject (GameObject.name + '.' + name);
            headObject.transform.SetParent (GameObject.transform, false);
            var head = headObject.AddComponent<LineRenderer> ();
            head.useWorldSpace = true;
            head.positionCount = 2;
            head.enabled = false;
            return head;
        }

        public override void Update ()
        {
            if (!CanBeDrawn) {
                Hide ();
                return;
            }

            var worldPoints = WorldPoints ();
            points.Clear ();
            foreach (var x in worldPoints)
                points.Add (View.ToView (x));
            // Repeating the first point closes the loop. A single closed point becomes two
            // identical points, which still passes the count check and gives a path of length
            // zero.
            if (Closed && points.Count > 0)
                points.Add (points [0]);
            if (points.Count < 2) {
                Hide ();
                return;
            }

            // The label is placed before trimming, so it sits at the midpoint of the whole path,
            // arrow tips included.
            DrawLabel ();

            // Get tip positions
            var startTip = points[0];
            var endTip = points[points.Count-1];

            // Determine length of arrow heads
            var startLength = StartArrow ? HeadLength (startTip) : 0f;
            var endLength = EndArrow ? HeadLength (endTip) : 0f;

            // Scale down arrows if they meet
            var pathLength = Length (points);
            // Example: heads of 3 and 3 on a path of length 4 give a scale of 4/6, so each head
            // becomes 2 long and they meet in the middle.
            if (startLength + endLength > pathLength) {
                var scale = pathLength / (startLength + endLength);
                startLength *= scale;
                endLength *= scale;
            }

            // Draw arrows
            if (StartArrow) {
                // TrimStart removes the leading points covered by the head and moves the first
                // point to the head's base, so the line starts where the arrowhead begins. The
                // head uses the first color, matching the start of the gradient.
                DrawHead (startHead, TrimStart (points, startLength), startTip, startLength, colors [0]);
            }
            if (EndArrow) {
                // Reversing lets TrimStart trim the far end too. Reversing back restores the order
                // that the start head, dashes and gradient expect.
                points.Reverse ();
                var endBase = TrimStart (points, endLength);
                points.Reverse ();
                DrawHead (endHead, endBase, endTip, endLength, colors [colors.Count - 1]);
            }
            startHead.enabled = Visible && StartArrow;
            endHead.enabled = Visible && EndArrow;

            // Apply dashes
            if (Dashed)
                Dash (points);
            // With RepeatPerSegment the two-pixel texture repeats once over every segment, so each
            // segment that Dash creates draws its first half and leaves its second half clear.
            renderer.textureMode = Dashed ? LineTextureMode.RepeatPerSegment : LineTextureMode.Stretch;
            renderer.sharedMaterial.mainTexture = Dashed ? DashTexture : null;

            // Draw path
            renderer.enabled = Visible;
            GameObject.layer = View.Layer;
            renderer.positionCount = points.Count;
            renderer.SetPositions (points.ToArray ());
            // The width curve comes from the view for these final points, and thickness scales it
            // through the multiplier.
            renderer.widthCurve = View.WidthCurve (points);
            renderer.widthMultiplier = thickness;
        }

        public override void Destroy ()
        {
            // Only the head material is destroyed here, because DrawHead created it; the heads
            // reference it as their shared material.
            UnityEngine.Object.Destroy (headMaterial);
            base.Destroy ();
        }

        void Hide ()
        {
            renderer.enabled = false;
            startHead.enabled = false;
            endHead.enabled = false;
            labelRenderer.enabled = false;
        }

        void DrawLabel ()
        {
            // A camera is required because the label is rotated to match it, and an empty label is
            // never shown.
            labelRenderer.enabled = Visible && label.text.Length > 0 && View.Camera != null;
            if (!labelRenderer.enabled)
                return;

            // Position label at the midpoint of the path
            var length = 0.5f * Length (points);
            // The last point is the fallback in case rounding leaves a little length after the
            // final segment.
            var labelPosition = points [points.Count - 1];
            // Walks the segments until one holds the remaining half-length. Example: segments of 3
            // and 5 give half-length 4; the first leaves 1, so the label sits 1 unit along the
            // second.
            for (int i = 1; i < points.Count; i++) {
                var pathPointLength = Vector3.Distance (points [i - 1], points [i]);
                if (pathPointLength >= length) {
                    labelPosition = Vector3.MoveTowards (points [i - 1], points [i], length);
                    break;
                }
                length -= pathPointLength;
            }

            // Orient label
            var transform = labelRenderer.transform;
            labelRenderer.gameObject.layer = View.Layer;
            transform.position = labelPosition;
            // Copying the camera's rotation keeps the text facing the viewer, and the scale from
            // View.SizeAt keeps its size consistent at that position.
            transform.rotation = View.Camera.transform.rotation;
            transform.localScale = Vector3.one * View.SizeAt (labelPosition);

            // Set label color and text
            label.color = renderer.colorGradient.Evaluate (0.5f);
        }

        float HeadLength (Vector3 tip)
        {
            // Example: an ArrowSize of 1, a thickness of 0.1 and View.SizeAt of 1 give a head 0.8
            // long; StartArrow and EndArrow heads are sized at their own tips.
            return 8f * arrowSize * thickness * View.SizeAt (tip);
        }

        void DrawHead (LineRenderer head, Vector3 headBase, Vector3 tip, float length, ColorRGB color)
        {
            head.gameObject.layer = View.Layer;
            // The material is replaced whenever the main renderer's shader differs, so the heads
            // render with the same shader as the line. The old material is destroyed first.
            if (headMaterial == null || headMaterial.shader != renderer.sharedMaterial.shader) {
                UnityEngine.Object.Destroy (headMaterial);
                headMaterial = new Material (renderer.sharedMaterial.shader);
            }
            head.sharedMaterial = headMaterial;
            head.startColor = color.ToColor ();
            head.endColor = color.ToColor ();
            head.SetPosition (0, headBase);
            head.SetPosition (1, tip);
            // Thickness is already part of length, so the multiplier stays 1 and the head tapers
            // from half its length in width to a point at the tip.
            head.widthMultiplier = 1f;
            head.startWidth = 0.5f * length;
            head.endWidth = 0f;
        }

        static Texture2D DashTexture {
            get {
                if (dashTexture == null) {
                    // Create dash pattern texture
                    dashTexture = new Texture2D (2, 1, TextureFormat.RGBA32, false);
                    // Point filtering and repeat wrapping keep the two pixels as hard-edged
                    // alternating dash and gap.
                    dashTexture.filterMode = FilterMode.Point;
                    dashTexture.wrapMode = TextureWrapMode.Repeat;
                    dashTexture.SetPixels (new [] { UnityEngine.Color.white, UnityEngine.Color.clear });
                    dashTexture.Apply ();
                }
                return dashTexture;
            }
        }

        float DashPeriod (Vector3 point)
        {
            // Example: a thickness of 0.1 and View.SizeAt of 1 give a period of 0.8, which is one
            // dash of 0.4 plus one gap of 0.4.
            return 2f * dashLength * thickness * View.SizeAt (point);
        }

        void Dash (List<Vector3> path)
        {
            // Apply dash pattern, breaking path at corners
            var dashed = new List<Vector3> { path [0] };
            int start = 0;
            for (int end = 1; end < path.Count; end++) {
                // At end, or if next point is a corner, dash the run up to this point
                if ((end == path.Count - 1) || Vector3.Angle (path [end] - path [end - 1], path [end + 1] - path [end]) > cornerAngle) {
                    DashRun (path, start, end, dashed);
                    start = end;
                }
            }
            // Replaces the caller's list in place, because Update sends this same list to the
            // renderer.
            path.Clear ();
            path.AddRange (dashed);
        }

        void DashRun (List<Vector3> path, int start, int end, List<Vector3> dashed)
        {
            // Calculate length of segments as fraction of dash pattern period,
            // and total run length as fraction of period
            var segmentLengths = new float[end - start];
            var totalLength = 0f;
            for (int i = 0; i < segmentLengths.Length; i++) {
                var a = path [start + i];
                var b = path [start + i + 1];
                var period = DashPeriod (0.5f * (a + b));
                // Lengths are measured in dash periods, with the period taken at the segment
                // midpoint. A period of zero gives length zero, and that segment then adds no
                // breaks.
                segmentLengths [i] = period > 0 ? Vector3.Distance (a, b) / period : 0;
                totalLength += segmentLengths [i];
            }

            // Calculate dash interval, rounded so that start and end are both on dashes
            var breaks = Mathf.Clamp (Mathf.RoundToInt (totalLength), 1, maxDashes);
            var breakLength = totalLength / breaks;

            // Calculate locations of breaks in the run
            var dashBreak = 1;
            var remaining = 0f;
            for (int i = 0; i < segmentLengths.Length; i++) {
                // Several breaks can fall inside one long segment. The amount is the fraction of
                // the way along segment i where break number dashBreak lands.
                while (dashBreak < breaks && segmentLengths [i] > 0 && remaining + segmentLengths [i] >= dashBreak * breakLength) {
                    var amount = (dashBreak * breakLength - remaining) / segmentLengths [i];
                    dashed.Add (Vector3.Lerp (path [start + i], path [start + i + 1], amount));
                    dashBreak++;
                }
                remaining += segmentLengths [i];
            }
            // The run's end point is appended exactly, so corners and the final point keep their
            // positions.
            dashed.Add (path [end]);
        }

        static float Length (IList<Vector3> points)
        {
            var result = 0f;
            // Returns zero for lists with fewer than two points.
            for (int i = 1; i < points.Count; i++)
                result += Vector3.Distance (points [i - 1], points [i]);
            return result;
        }

        static Vector3 TrimStart (List<Vector3> points, float length)
        {
            // At least two points are always kept, so the final MoveTowards always has a target.
            // MoveTowards never passes points[1].
            while (points.Count > 2) {
                var d = Vector3.Distance (points [0], points [1]);
                if (d > length)
                    break;
                length -= d;
                points.RemoveAt (0);
            }
            // Example: segments of 1 and 3 trimmed by 2 drop the first point, leaving 1, so the
            // new first point is 1 unit along the old second segment.
            points [0] = Vector3.MoveTowards (points [0], points [1], length);
            return points [0];
        }

        LineRenderer LineRenderer {
            get {
                // CheckExists runs before any renderer access, so the setters that use this
                // property check first.
                CheckExists ();
                return renderer;
            }
        }

        [KRPCProperty]
        public ColorRGB Color {
            get {
                return colors [0];
            }
            set {
                // Setting one color goes through Colors and replaces the whole list and gradient.
                Colors = new [] { value };
            }
        }

        [KRPCProperty]
        public IList<ColorRGB> Colors {
            get {
                return colors;
            }
            set {
                if (value.Count == 0 || value.Count > maxColors)
                    throw new ArgumentException (string.Format ("A path has between 1 and {0} colors", maxColors));

                var rend = LineRenderer;
                // The input is copied into a new list, so later changes to the caller's list do
                // not affect the path.
                colors = value.ToList ();

                var colorKeys = new GradientColorKey[colors.Count];
                for (int i = 0; i < colorKeys.Length; i++)
                    colorKeys [i] = new GradientColorKey (colors [i].ToColor (), colorKeys.Length == 1 ? 0f : ((float)i / (float)(colorKeys.Length - 1)));
                var gradient = new Gradient ();
                // A single alpha key at 0 keeps the whole line fully opaque.
                gradient.SetKeys (colorKeys, new [] { new GradientAlphaKey (1f, 0f) });
                rend.colorGradient = gradient;
            }
        }

        [KRPCProperty]
        public bool StartArrow { get; set; }

        [KRPCProperty]
        public bool EndArrow { get; set; }

        [KRPCProperty]
        public float ArrowSize {
            get { return arrowSize; }
            // Read only when Update computes head lengths, through HeadLength.
            set { arrowSize = value; }
        }

        [KRPCProperty]
        public string Label {
            get { return labelText; }
            set {
                CheckExists ();
                labelText = value;
                // Only the text is set here; DrawLabel decides on each Update whether it is shown.
                label.text = value;
            }
        }

        [KRPCProperty]
        public bool Dashed { get; set; }

        [KRPCProperty]
        public float Thickness {
            get {
                return thickness;
            }
            set {
                var rend = LineRenderer;
                thickness = value;
                // The renderer width changes at once. Thickness is also read each Update for the
                // width, arrow length and dash period.
                rend.widthMultiplier = thickness;
            }
        }

        /// <summary>
        /// Points are returned in world space; Update calls this every frame and converts them with
        /// View.ToView.
        /// </summary>
        protected abstract IList<Vector3d> WorldPoints ();

        protected abstract bool Closed { get; }
    }
}
