using System;
using System.Collections.Generic;
using UnityEngine;

namespace KRPC.Drawing
{
    /// <summary>
    /// The view the game is showing: the flight view draws world space as it is, and the map view
    /// draws scaled space. Sizes follow the camera, so that a drawing keeps its size on screen at
    /// any distance: a size of 1 covers one hundredth of the height of the view at that distance.
    /// With no camera, a size of 1 is one meter.
    /// </summary>
    static class View
    {
        /// <summary>
        /// Whether the scaled map view is shown.
        /// </summary>
        public static bool Scaled {
            get { return MapView.MapIsEnabled; }
        }

        /// <summary>
        /// The camera that the view is drawn from, or null when there is none.
        /// </summary>
        public static Camera Camera {
            get { return Camera.main; }
        }

        /// <summary>
        /// The layer that the camera renders, for drawn objects.
        /// </summary>
        public static int Layer {
            get {
                var camera = Camera;
                return camera != null ? camera.gameObject.layer : 0;
            }
        }

        /// <summary>
        /// World space position to view space.
        /// </summary>
        public static Vector3 ToView (Vector3d world)
        {
            var view = Scaled ? ScaledSpace.LocalToScaledSpace (world) : world;
            return new Vector3 ((float)view.x, (float)view.y, (float)view.z);
        }

        /// <summary>
        /// World space length to view space.
        /// </summary>
        public static float ToViewLength (double length)
        {
            return (float)(Scaled ? length / ScaledSpace.ScaleFactor : length);
        }

        /// <summary>
        /// The view length of a size of 1 at the view position.
        /// </summary>
        public static float SizeAt (Vector3 viewPosition)
        {
            var camera = Camera;
            if (camera == null)
                return ToViewLength (1.0);
            return 0.01f * ViewHeight (camera, viewPosition);
        }

        /// <summary>
        /// The view length of one screen pixel at the view position.
        /// </summary>
        public static float PixelSize (Vector3 viewPosition)
        {
            var camera = Camera;
            if (camera == null)
                return ToViewLength (1.0);
            return ViewHeight (camera, viewPosition) / camera.pixelHeight;
        }

        /// <summary>
        /// The height that the camera sees at the distance of the position.
        /// </summary>
        static float ViewHeight (Camera camera, Vector3 viewPosition)
        {
            var distance = Vector3.Distance (camera.transform.position, viewPosition);
            return (float)(2.0 * distance * Math.Tan (camera.fieldOfView * Math.PI / 360.0));
        }

        /// <summary>
        /// Widths along a line through the points, each SizeAt its point, keyed by the fraction of
        /// the line's length at the point.
        /// </summary>
        public static AnimationCurve WidthCurve (List<Vector3> points)
        {
            var length = 0f;
            for (var i = 1; i < points.Count; i++)
                length += Vector3.Distance (points [i - 1], points [i]);
            var keys = new Keyframe [points.Count];
            var distance = 0f;
            for (var i = 0; i < points.Count; i++) {
                if (i > 0)
                    distance += Vector3.Distance (points [i - 1], points [i]);
                // A line of no length spreads its points evenly.
                var time = length > 0f ? distance / length : (points.Count > 1 ? (float)i / (points.Count - 1) : 0f);
                keys [i] = new Keyframe (time, SizeAt (points [i]));
            }
            return new AnimationCurve (keys);
        }
    }
}
