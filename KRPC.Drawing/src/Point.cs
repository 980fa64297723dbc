/*
 * Draws a marker sphere whose size is given in units of View.PixelSize rather than as a length in
 * the reference frame. Diameter multiplies size by the pixel size at the marker's view position,
 * and SphereShape.Update applies it as the scale. Position reads and writes the shared
 * SpherePosition, converting between tuples and vectors.
 */
using System;
using KRPC.Utils;
using KRPC.SpaceCenter;
using KRPC.SpaceCenter.ExtensionMethods;
using KRPC.Service.Attributes;
using UnityEngine;

namespace KRPC.Drawing
{
    [KRPCClass (Service = "Drawing")]
    public class Point : SphereShape<Point>
    {
        /// <summary>
        /// In units of View.PixelSize, so the default marker is 8 of them across wherever it is
        /// drawn.
        /// </summary>
        float size = 8f;

        internal Point(
            Vector3d pointPosition,
            KRPC.SpaceCenter.Services.ReferenceFrame referenceFrame,
            bool visible) : base(pointPosition, referenceFrame, visible)
        {
        }

        protected override float Diameter (Vector3 viewPosition)
        {
            return size * View.PixelSize (viewPosition);
        }

        [KRPCProperty]
        public Tuple<double, double, double> Position {
            get {
                return SpherePosition.ToTuple ();
            }
            set {
                SpherePosition = value.ToVector ();
            }
        }

        [KRPCProperty]
        public float Size {
            get {
                return size;
            }
            set {
                size = value;
            }
        }
    }
}
