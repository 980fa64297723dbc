// Stand-in for UnityEngine.Vector3, Vector2, Quaternion, Rect and Mathf of the Unity engine:
// single-precision vectors and the helpers that the callers use.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3 (float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one {
            get { return new Vector3 (1f, 1f, 1f); }
        }

        public float magnitude {
            get { return (float)Math.Sqrt ((double)x * x + (double)y * y + (double)z * z); }
        }

        public static float Distance (Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        /// <summary>
        /// Moves current towards target by at most maxDistanceDelta, stopping at target.
        /// </summary>
        public static Vector3 MoveTowards (Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var delta = target - current;
            var distance = delta.magnitude;
            if (distance == 0f || distance <= maxDistanceDelta)
                return target;
            return current + delta * (maxDistanceDelta / distance);
        }

        /// <summary>
        /// The angle between the two, in degrees from 0 to 180; 0 when either is zero.
        /// </summary>
        public static float Angle (Vector3 from, Vector3 to)
        {
            var lengths = (double)from.magnitude * to.magnitude;
            if (lengths < 1e-15)
                return 0f;
            var dot = ((double)from.x * to.x + (double)from.y * to.y + (double)from.z * to.z) / lengths;
            return (float)(Math.Acos (Math.Max (-1.0, Math.Min (1.0, dot))) * 180.0 / Math.PI);
        }

        /// <summary>
        /// The point a fraction t of the way from a to b, with t clamped to [0, 1].
        /// </summary>
        public static Vector3 Lerp (Vector3 a, Vector3 b, float t)
        {
            t = Math.Max (0f, Math.Min (1f, t));
            return a + (b - a) * t;
        }

        public static Vector3 operator + (Vector3 a, Vector3 b)
        {
            return new Vector3 (a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator - (Vector3 a, Vector3 b)
        {
            return new Vector3 (a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator * (Vector3 a, float d)
        {
            return new Vector3 (a.x * d, a.y * d, a.z * d);
        }

        public static Vector3 operator * (float d, Vector3 a)
        {
            return a * d;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2 (float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion (float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity {
            get { return new Quaternion (0f, 0f, 0f, 1f); }
        }
    }

    public struct Rect
    {
        public Rect (float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }
    }

    public static class Mathf
    {
        public static int Clamp (int value, int min, int max)
        {
            return Math.Max (min, Math.Min (max, value));
        }

        /// <summary>
        /// Rounds to the nearest integer, halves to the even one.
        /// </summary>
        public static int RoundToInt (float f)
        {
            return (int)Math.Round (f);
        }
    }
}
