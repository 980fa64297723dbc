using System;
using System.Runtime.CompilerServices;
using KSA;
using KRPC.Service;

namespace KRPC.KSA.Utils
{
    /// <summary>
    /// Detects KSA objects being removed outside of the kRPC API, e.g. by normal gameplay after the
    /// player destroys a vehicle, so that descriptors from those objects can be invalidated
    /// </summary>
    public static class ObjectSweep
    {
        /// <summary>
        /// Starts at 0, which is also the signature when no system is loaded.
        /// </summary>
        static int lastSignature;

        public static void Update ()
        {
            var signature = Signature ();
            // A sweep runs when the vehicle set or any vehicle's part count changes, or when one
            // is already pending.
            if (signature == lastSignature && !KRPC.Service.GameState.SweepPending)
                return;
            lastSignature = signature;
            KRPC.Service.GameState.Sweep ();
        }

        static int Signature ()
        {
            var system = Universe.CurrentSystem;
            if (system == null)
                return 0;
            var hash = new HashCode ();
            var bodies = system.All.AsSpan ();
            for (int i = 0; i < bodies.Length; i++) {
                if (bodies[i] is not Vehicle vehicle)
                    continue;
                // Identity hash, so a different vehicle object changes the signature even if its
                // values are equal.
                hash.Add (RuntimeHelpers.GetHashCode (vehicle));
                hash.Add (vehicle.Parts.Count);
            }
            return hash.ToHashCode ();
        }
    }
}
