// Stand-in for the SpaceCenter service's extension methods that convert the game's vectors and
// rotations to and from the tuples that clients send.
using System;

namespace KRPC.SpaceCenter.ExtensionMethods
{
    /// <summary>
    /// Vectors are (x, y, z) and rotations are quaternions (x, y, z, w).
    /// </summary>
    public static class GeometryExtensions
    {
        public static Tuple<double, double, double> ToTuple (this Vector3d v)
        {
            return Tuple.Create (v.x, v.y, v.z);
        }

        public static Vector3d ToVector (this Tuple<double, double, double> t)
        {
            return new Vector3d (t.Item1, t.Item2, t.Item3);
        }

        public static Tuple<double, double, double, double> ToTuple (this QuaternionD q)
        {
            return Tuple.Create (q.x, q.y, q.z, q.w);
        }

        public static QuaternionD ToQuaternion (this Tuple<double, double, double, double> t)
        {
            return new QuaternionD (t.Item1, t.Item2, t.Item3, t.Item4);
        }
    }
}
