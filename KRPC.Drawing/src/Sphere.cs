/*
 * Draws a sphere whose radius is a length in the reference frame. Diameter converts twice the
 * radius with View.ToViewLength, so the drawn size follows the view's scaling of lengths rather
 * than pixels. Center and Radius are client properties; Center uses the shared SpherePosition.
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
    public class Sphere : SphereShape<Sphere>
    {
        double radius;

        internal Sphere(
            Vector3d center,
            double sphereRadius,
            KRPC.SpaceCenter.Services.ReferenceFrame referenceFrame,
            bool visible)
            : base(center, referenceFrame, visible)
        {
            radius = sphereRadius;
        }

        protected override float Diameter (Vector3 viewPosition)
        {
            // Example: a radius of 5 gives a diameter of View.ToViewLength(5) times 2.
            return 2f * View.ToViewLength (radius);
        }

        [KRPCProperty]
        public Tuple<double, double, double> Center {
            get {
                return SpherePosition.ToTuple ();
            }
            set {
                SpherePosition = value.ToVector ();
            }
        }

        [KRPCProperty]
        public double Radius {
            get {
                return radius;
            }
            set {
                radius = value;
            }
        }
    }
}
