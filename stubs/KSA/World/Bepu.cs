// Stands in for the physics library BepuUtilities (symmetric matrices and its memory pool).
using System.Collections.Generic;

namespace BepuUtilities
{
    /// <summary>
    /// The lower triangle of a symmetric 3×3 matrix, e.g. an inertia tensor.
    /// </summary>
    public struct Symmetric3x3
    {
        public float XX;
        public float YX;
        public float YY;
        public float ZX;
        public float ZY;
        public float ZZ;
    }
}

namespace BepuUtilities.Memory
{
    /// <summary>
    /// A pool of byte blocks handed out for scratch work and returned with Clear.
    /// </summary>
    public class BufferPool
    {
        readonly int minimumBlockSize;
        readonly int expectedPooledResourceCount;
        readonly List<byte[]> taken = new ();

        public BufferPool (int minimumBlockAllocationSize, int expectedPooledResourceCount)
        {
            minimumBlockSize = minimumBlockAllocationSize;
            this.expectedPooledResourceCount = expectedPooledResourceCount;
        }

        public byte[] Take (int size)
        {
            var block = new byte[System.Math.Max (size, minimumBlockSize)];
            taken.Add (block);
            return block;
        }

        public void Clear () => taken.Clear ();
    }
}
