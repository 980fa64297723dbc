/*
 * Converts between the game's double vectors and quaternions and the tuples used by the API, and
 * adds small vector helpers. Conversions from tuples throw on null, rotations come back
 * normalized, and zero directions are rejected.
 */
using System;
using KSA;
using Brutal.Numerics;

namespace KRPC.KSA.Utils
{
    static class Vectors
    {
        public static Tuple<double, double, double> ToTuple (this double3 vector)
        {
            return Tuple.Create (vector.X, vector.Y, vector.Z);
        }

        public static double3 ToVector (this Tuple<double, double, double> vector)
        {
            if (vector == null)
                throw new ArgumentNullException ("vector");
            return new double3 (vector.Item1, vector.Item2, vector.Item3);
        }

        public static Tuple<double, double, double, double> ToTuple (this doubleQuat rotation)
        {
            return Tuple.Create (rotation.X, rotation.Y, rotation.Z, rotation.W);
        }

        public static doubleQuat ToRotation (this Tuple<double, double, double, double> rotation)
        {
            if (rotation == null)
                throw new ArgumentNullException ("rotation");
            return new doubleQuat (rotation.Item1, rotation.Item2, rotation.Item3, rotation.Item4).Normalized ();
        }

        public static double3 ToUnitVector (this Tuple<double, double, double> vector, string name)
        {
            var result = ToVector (vector);
            // The negated test also rejects a NaN length.
            if (!(result.LengthSquared () > 0))
                throw new ArgumentException ("The direction is zero", name);
            return result.Normalized ();
        }

        public static double3 Perpendicular (this double3 vector)
        {
            // Crossing with a nearly parallel axis would give a near-zero result, so X is used
            // unless the vector lies mostly along X; e.g. (1,0,0) uses Y and gives (0,0,1).
            var axis = Math.Abs (vector.X) < 0.9 ? double3.UnitX : double3.UnitY;
            return double3.Cross (vector, axis).Normalized ();
        }

        public static double3 AngularVelocityEcl (this Vehicle vehicle)
        {
            // Transforms the body rates by the vehicle's GetBodyFixed2Ecl rotation.
            return vehicle.GetBodyRates ().Transform (vehicle.GetBodyFixed2Ecl ());
        }
    }
}
