// Stand-in for the game's Vector3d and QuaternionD: double-precision vectors and rotations, in
// the global namespace as in the game.
using System;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d (double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero {
        get { return new Vector3d (0.0, 0.0, 0.0); }
    }

    public double magnitude {
        get { return Math.Sqrt (Dot (this, this)); }
    }

    /// <summary>
    /// The vector scaled to length 1, or zero for the zero vector.
    /// </summary>
    public Vector3d normalized {
        get {
            var length = magnitude;
            return length > 0.0 ? this / length : zero;
        }
    }

    public static double Dot (Vector3d a, Vector3d b)
    {
        return a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public static Vector3d Cross (Vector3d a, Vector3d b)
    {
        return new Vector3d (a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    /// <summary>
    /// fromThat without its component along excludeThis; fromThat itself when excludeThis is zero.
    /// </summary>
    public static Vector3d Exclude (Vector3d excludeThis, Vector3d fromThat)
    {
        var lengthSquared = Dot (excludeThis, excludeThis);
        if (lengthSquared == 0.0)
            return fromThat;
        return fromThat - (Dot (excludeThis, fromThat) / lengthSquared) * excludeThis;
    }

    public static Vector3d operator + (Vector3d a, Vector3d b)
    {
        return new Vector3d (a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static Vector3d operator - (Vector3d a, Vector3d b)
    {
        return new Vector3d (a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static Vector3d operator * (double d, Vector3d a)
    {
        return new Vector3d (d * a.x, d * a.y, d * a.z);
    }

    public static Vector3d operator / (Vector3d a, double d)
    {
        return new Vector3d (a.x / d, a.y / d, a.z / d);
    }
}

public struct QuaternionD
{
    public double x;
    public double y;
    public double z;
    public double w;

    public QuaternionD (double x, double y, double z, double w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    /// <summary>
    /// The vector rotated by the quaternion (taken as a unit quaternion).
    /// </summary>
    public static Vector3d operator * (QuaternionD q, Vector3d v)
    {
        // v + 2w (u x v) + 2 u x (u x v), with u the vector part of q.
        var u = new Vector3d (q.x, q.y, q.z);
        var t = 2.0 * Vector3d.Cross (u, v);
        return v + q.w * t + Vector3d.Cross (u, t);
    }
}
