// Stand-in for UnityEngine.Mesh and MeshFilter of the Unity engine: a mesh's vertices with a
// colour per vertex, and the component that gives a game object its mesh. Triangles are left out,
// as nothing here reads them.
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Color[] vertexColors = new Color [0];

        public Vector3[] vertices { get; set; } = new Vector3 [0];

        public int vertexCount {
            get { return vertices.Length; }
        }

        /// <summary>
        /// One colour per vertex, or none.
        /// </summary>
        public Color[] colors {
            get { return (Color[])vertexColors.Clone (); }
            set {
                if (value.Length != 0 && value.Length != vertexCount)
                    throw new ArgumentException ("Mesh.colors needs one colour per vertex");
                vertexColors = (Color[])value.Clone ();
            }
        }

        internal override Object Copy ()
        {
            return new Mesh { name = name, vertices = (Vector3[])vertices.Clone (), vertexColors = (Color[])vertexColors.Clone () };
        }

        /// <summary>
        /// A sphere of diameter 1 about the origin: rings of latitude with a pole at each end.
        /// </summary>
        internal static Mesh UnitSphere ()
        {
            const int rings = 16;
            const int segments = 24;
            var points = new Vector3 [(rings - 1) * segments + 2];
            var n = 0;
            points [n++] = new Vector3 (0f, 0.5f, 0f);
            for (var i = 1; i < rings; i++) {
                var latitude = Math.PI * i / rings;
                for (var j = 0; j < segments; j++) {
                    var longitude = 2.0 * Math.PI * j / segments;
                    points [n++] = new Vector3 (
                        (float)(0.5 * Math.Sin (latitude) * Math.Cos (longitude)),
                        (float)(0.5 * Math.Cos (latitude)),
                        (float)(0.5 * Math.Sin (latitude) * Math.Sin (longitude)));
                }
            }
            points [n] = new Vector3 (0f, -0.5f, 0f);
            return new Mesh { name = "Sphere", vertices = points };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
