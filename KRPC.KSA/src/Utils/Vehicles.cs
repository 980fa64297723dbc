/*
 * Queries the loaded celestial system for vehicles and bodies and checks whether an object is
 * still in it. The vehicle and body lists are rebuilt from the system's objects on every access,
 * leaving out EVA kittens and barycenters, and they throw when no game is loaded. The existence
 * checks report false or unloading instead. The separation helpers compare the current vehicles
 * against a set captured earlier and yield through YieldException until new vehicles appear or the
 * update count runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSA;
using KRPC.Service;
using KRPC.Utils;

namespace KRPC.KSA.Utils
{
    static class Vehicles
    {
        static CelestialSystem System {
            get {
                var system = Universe.CurrentSystem;
                if (system == null)
                    throw new InvalidOperationException ("No game is loaded");
                return system;
            }
        }

        public static List<Vehicle> All {
            get {
                var result = new List<Vehicle> ();
                foreach (var body in System.All.OfType<Vehicle> ()) {
                    // Kittens on EVA are left out of the vehicle list.
                    if (!(body is KittenEva))
                        result.Add (body);
                }
                return result;
            }
        }

        public static IList<KRPC.KSA.Services.Vehicle> Separated (HashSet<Vehicle> before, int updates)
        {
            // Always waits the full count, with each yield calling again with one fewer, and only
            // then lists the vehicles not in before; e.g. updates 2 yields twice.
            if (updates > 0)
                throw new YieldException<Func<IList<KRPC.KSA.Services.Vehicle>>> (
                    () => Separated (before, updates - 1));
            return All.Where (x => !before.Contains (x)).Select (x => new KRPC.KSA.Services.Vehicle (x)).ToList ();
        }

        public static IList<KRPC.KSA.Services.Vehicle> SeparatedWhen (Func<bool> condition, HashSet<Vehicle> before, int updates = 10)
        {
            var vehicles = All.Where (x => !before.Contains (x)).Select (x => new KRPC.KSA.Services.Vehicle (x)).ToList ();
            // Stops early once the condition holds and at least one new vehicle exists. At updates
            // 0 it returns whatever it found, even an empty list.
            if (updates > 0 && (!condition () || vehicles.Count == 0))
                throw new YieldException<Func<IList<KRPC.KSA.Services.Vehicle>>> (
                    () => SeparatedWhen (condition, before, updates - 1));
            return vehicles;
        }

        public static List<IParentBody> Bodies {
            get {
                var result = new List<IParentBody> ();
                foreach (var body in System.All.OfType<IParentBody> ()) {
                    if (!(body is Barycenter))
                        result.Add (body);
                }
                return result;
            }
        }

        /// <summary>
        /// The current lifecycle state of an astronomical object in the current game, unloading if it has been deleted
        /// </summary>
        public static GameObjectState StateOf (object astronomical)
        {
            // Null is reported as unloading, the same as a deleted object.
            return astronomical != null && Exists (astronomical) ? GameObjectState.Active : GameObjectState.Unloading;
        }

        public static bool Exists (object astronomical)
        {
            var system = Universe.CurrentSystem;
            if (system == null)
                return false;
            var bodies = system.All.AsSpan ();
            for (int i = 0; i < bodies.Length; i++) {
                if (bodies[i] == astronomical)
                    return true;
            }
            return false;
        }

        public static bool Rename (Vehicle vehicle, string name)
        {
            // Refuses a name already used by any object in the system and returns false without
            // attempting the rename.
            if (System.All.TryGet (name, out var _))
                return false;
            return System.Rename (vehicle, name);
        }
    }
}
