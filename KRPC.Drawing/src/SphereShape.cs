/*
 * Base for drawables shown as a sphere mesh, as used by Point and Sphere. Each instance gets its
 * own copy of a cached built-in sphere mesh and is colored through that copy's vertex colors. On
 * each Update it places the object at SpherePosition, converted from ReferenceFrame to world and
 * then to view space, and scales it by the subclass's Diameter. If the shape cannot be drawn in
 * its frame, it is hidden.
 */
using System;
using KRPC.SpaceCenter.ExtensionMethods;
using KRPC.Service.Attributes;
using KRPC.Service.StdLib;
using UnityEngine;

namespace KRPC.Drawing
{
    public abstract class SphereShape<T> : Drawable<T>
    {
        /// <summary>
        /// Cached once and shared as the source for every instance's mesh copy.
        /// </summary>
        static Mesh sphereMesh;

        readonly MeshRenderer renderer;

        readonly Mesh mesh;

        ColorRGB color;

        protected SphereShape (
            Vector3d spherePosition, KRPC.SpaceCenter.Services.ReferenceFrame referenceFrame, bool visible)
            : base(typeof(MeshRenderer))
        {
            renderer = GameObject.GetComponent<MeshRenderer> ();
            // Each instance works on its own copy, so the vertex colors set by Color do not affect
            // other spheres.
            mesh = UnityEngine.Object.Instantiate (SphereMesh);
            GameObject.AddComponent<MeshFilter> ().sharedMesh = mesh;
            SpherePosition = spherePosition;
            ReferenceFrame = referenceFrame;
            Visible = visible;
            // Color is set after the mesh is attached, because the setter writes into the mesh.
            Color = new ColorRGB (1f, 1f, 1f);
        }

        static Mesh SphereMesh {
            get {
                if (sphereMesh == null) {
                    // A temporary primitive is created only to take its mesh, then destroyed
                    // immediately so it never remains in the scene.
                    var sphereObject = GameObject.CreatePrimitive (PrimitiveType.Sphere);
                    sphereMesh = sphereObject.GetComponent<MeshFilter> ().sharedMesh;
                    UnityEngine.Object.DestroyImmediate (sphereObject);
                }
                return sphereMesh;
            }
        }

        protected Vector3d SpherePosition { get; set; }

        protected override bool CanBeDrawn {
            get {
                return CanBeDrawnIn (ReferenceFrame);
            }
        }

        protected abstract float Diameter (Vector3 viewPosition);

        public override void Update ()
        {
            if (!CanBeDrawn) {
                renderer.enabled = false;
            } else {
                renderer.enabled = Visible;
                GameObject.layer = View.Layer;
                Vector3 viewPosition = View.ToView (ReferenceFrame.PositionToWorldSpace (SpherePosition));
                GameObject.transform.position = viewPosition;
                // The built-in sphere is one unit across, so scaling by Diameter makes it exactly
                // that wide.
                GameObject.transform.localScale = Vector3.one * Diameter (viewPosition);
            }
        }

        public override void Destroy ()
        {
            // Only this instance's mesh copy is destroyed; the cached source mesh stays for other
            // instances.
            UnityEngine.Object.Destroy (mesh);
            base.Destroy ();
        }

        [KRPCProperty]
        public KRPC.SpaceCenter.Services.ReferenceFrame ReferenceFrame { get; set; }

        [KRPCProperty]
        public ColorRGB Color {
            get {
                return color;
            }
            set {
                CheckExists ();
                color = value;
                var c = color.ToColor ();
                // Every vertex gets the same color, so the whole sphere is one flat color.
                var colors = new UnityEngine.Color [mesh.vertexCount];
                for (int i = 0; i < colors.Length; i++)
                    colors [i] = c;
                mesh.colors = colors;
            }
        }
    }
}
