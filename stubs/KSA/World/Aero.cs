// Stands in for the game's aerodynamic model (KSA.Aero): the mesh of a part tree and the flow
// over its surface.
using BepuUtilities.Memory;

namespace KSA.Aero
{
    public class Aerodynamics
    {
        public Aerodynamics (AeroMesh mesh)
        {
            Mesh = mesh;
        }

        public AeroMesh Mesh { get; }
    }

    public class AeroMesh
    {
        public AeroMesh (AeroSurface surface)
        {
            Surface = surface;
        }

        public AeroSurface Surface { get; }
    }

    public class AeroSurface
    {
        public AeroSurface (int faceCount)
        {
            FaceCount = faceCount;
        }

        public int FaceCount { get; }
    }

    /// <summary>
    /// Per-face flow data over a surface, in a block taken from the pool.
    /// </summary>
    public class AeroSurfaceFlow
    {
        readonly byte[] faces;

        public AeroSurfaceFlow (AeroSurface surface, BufferPool pool)
        {
            faces = pool.Take (surface.FaceCount * sizeof (double) * 4);
        }
    }
}
