/*
 * Draws an open path through vertices given in ReferenceFrame. WorldPoints maps every vertex to
 * world space on each call, so the path follows the frame as it moves. The Vertices property
 * converts between client tuples and the stored vectors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.Utils;
using KRPC.SpaceCenter;
using KRPC.SpaceCenter.ExtensionMethods;
using KRPC.Service.Attributes;
using UnityEngine;

namespace KRPC.Drawing
{
    [KRPCClass (Service = "Drawing")]
    public class Polyline : FramedPath<Polyline>
    {
        IList<Vector3d> vertices;

        internal Polyline(
            IList<Vector3d> polylineVertices,
            KRPC.SpaceCenter.Services.ReferenceFrame referenceFrame,
            bool visible)
        {
            // The caller's list is kept as given, whereas the Vertices setter stores a new list.
            vertices = polylineVertices;
            ReferenceFrame = referenceFrame;
            Visible = visible;
        }

        protected override IList<Vector3d> WorldPoints ()
        {
            return vertices.Select (ReferenceFrame.PositionToWorldSpace).ToList ();
        }

        /// <summary>
        /// Being open, the path never joins its last vertex back to the first.
        /// </summary>
        protected override bool Closed { get { return false; } }

        [KRPCProperty]
        public IList<Tuple<double, double, double>> Vertices {
            get {
                // A new list is built on each read, so editing the result does not change the
                // path.
                return vertices.Select (x => x.ToTuple ()).ToList ();
            }
            set {
                vertices = value.Select (x => x.ToVector ()).ToList ();
            }
        }
    }
}
