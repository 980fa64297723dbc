// Stands in for the game engine's vector library Brutal.Numerics (vectors, quaternions, colours).
using System;

namespace Brutal.Numerics
{
    public struct double3 : IEquatable<double3>
    {
        public double X;
        public double Y;
        public double Z;

        public double3 (double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static double3 Zero => new (0, 0, 0);
        public static double3 UnitX => new (1, 0, 0);
        public static double3 UnitY => new (0, 1, 0);
        public static double3 UnitZ => new (0, 0, 1);

        public static double3 operator + (double3 a, double3 b) => new (a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static double3 operator - (double3 a, double3 b) => new (a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static double3 operator - (double3 a) => new (-a.X, -a.Y, -a.Z);
        public static double3 operator * (double3 a, double s) => new (a.X * s, a.Y * s, a.Z * s);
        public static double3 operator * (double s, double3 a) => new (a.X * s, a.Y * s, a.Z * s);
        public static double3 operator / (double3 a, double s) => new (a.X / s, a.Y / s, a.Z / s);
        public static bool operator == (double3 a, double3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator != (double3 a, double3 b) => !(a == b);

        public static double Dot (double3 a, double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static double3 Cross (double3 a, double3 b) =>
            new (a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public double LengthSquared () => Dot (this, this);

        public double Length () => Math.Sqrt (LengthSquared ());

        public double3 Normalized () => this / Length ();

        public double3 NormalizeOrZero ()
        {
            var length = Length ();
            return length > 0 ? this / length : Zero;
        }

        public static double3 Normalize (double3 v) => v.Normalized ();

        /// <summary>
        /// A packed single-precision offset from an origin.
        /// </summary>
        public static double3 Unpack (ref float3 packed, double3 origin) => origin + Unpack (packed);

        public static double3 Unpack (float3 packed) => new (packed.X, packed.Y, packed.Z);

        public bool Equals (double3 other) => this == other;
        public override bool Equals (object obj) => obj is double3 other && this == other;
        public override int GetHashCode () => HashCode.Combine (X, Y, Z);
        public override string ToString () => $"({X}, {Y}, {Z})";
    }

    public struct doubleQuat : IEquatable<doubleQuat>
    {
        public double X;
        public double Y;
        public double Z;
        public double W;

        public doubleQuat (double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static doubleQuat Identity => new (0, 0, 0, 1);

        /// <summary>
        /// A rotation by an angle in radians about a unit axis.
        /// </summary>
        public static doubleQuat CreateFromAxisAngle (double3 axis, double angle)
        {
            var s = Math.Sin (angle / 2);
            return new doubleQuat (axis.X * s, axis.Y * s, axis.Z * s, Math.Cos (angle / 2));
        }

        /// <summary>
        /// Hamilton product: rotating by b, then by a.
        /// </summary>
        public static doubleQuat operator * (doubleQuat a, doubleQuat b) => new (
            a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
            a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
            a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

        /// <summary>
        /// The rotation first, then the second.
        /// </summary>
        public static doubleQuat Concatenate (doubleQuat first, doubleQuat second) => second * first;

        public static double Dot (doubleQuat a, doubleQuat b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

        public doubleQuat Normalized ()
        {
            var length = Math.Sqrt (Dot (this, this));
            return new doubleQuat (X / length, Y / length, Z / length, W / length);
        }

        public static bool operator == (doubleQuat a, doubleQuat b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        public static bool operator != (doubleQuat a, doubleQuat b) => !(a == b);
        public bool Equals (doubleQuat other) => this == other;
        public override bool Equals (object obj) => obj is doubleQuat other && this == other;
        public override int GetHashCode () => HashCode.Combine (X, Y, Z, W);
        public override string ToString () => $"({X}, {Y}, {Z}, {W})";
    }

    /// <summary>
    /// A 4×4 matrix, row-major, acting on row vectors (translation in the last row).
    /// </summary>
    public struct double4x4
    {
        public double[] M;

        public static double4x4 FromRotationTranslation (doubleQuat rotation, double3 translation)
        {
            var x = KSA.Double3Ex.Transform (double3.UnitX, rotation);
            var y = KSA.Double3Ex.Transform (double3.UnitY, rotation);
            var z = KSA.Double3Ex.Transform (double3.UnitZ, rotation);
            return new double4x4 { M = new[] {
                x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, translation.X, translation.Y, translation.Z, 1 } };
        }

        public double3 TransformPoint (double3 p) => new (
            p.X * M[0] + p.Y * M[4] + p.Z * M[8] + M[12],
            p.X * M[1] + p.Y * M[5] + p.Z * M[9] + M[13],
            p.X * M[2] + p.Y * M[6] + p.Z * M[10] + M[14]);
    }

    public struct float2
    {
        public float X;
        public float Y;

        public float2 (float x, float y)
        {
            X = x;
            Y = y;
        }

        public static float2 operator + (float2 a, float2 b) => new (a.X + b.X, a.Y + b.Y);
        public static float2 operator - (float2 a, float2 b) => new (a.X - b.X, a.Y - b.Y);
        public static float2 operator * (float2 a, float s) => new (a.X * s, a.Y * s);
        public override string ToString () => $"({X}, {Y})";
    }

    public struct float3
    {
        public float X;
        public float Y;
        public float Z;

        public float3 (float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float Length () => MathF.Sqrt (X * X + Y * Y + Z * Z);
        public static float3 Pack (double3 v) => new ((float)v.X, (float)v.Y, (float)v.Z);
        public override string ToString () => $"({X}, {Y}, {Z})";
    }

    public struct float4
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public float4 (float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public override string ToString () => $"({R}, {G}, {B}, {A})";
    }

    public struct int4
    {
        public int R;
        public int G;
        public int B;
        public int A;

        public int4 (int r, int g, int b, int a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }
    }

    public struct byte4
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public byte4 (byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public override string ToString () => $"({R}, {G}, {B}, {A})";
    }

    public struct Color
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color (float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static Color White => new (1, 1, 1, 1);

        public byte4 AsByte4 => new (ToByte (R), ToByte (G), ToByte (B), ToByte (A));

        static byte ToByte (float channel) => (byte)Math.Round (Math.Clamp (channel, 0, 1) * 255);
    }
}
