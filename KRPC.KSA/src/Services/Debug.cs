using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brutal.Numerics;
using Brutal.ImGuiApi.Abstractions;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KSA;
using Vehicle = KRPC.KSA.Services.Vehicle;

namespace KRPC.KSA.Services
{
    [KRPCClass(Service = "KSA")]
    public sealed class Debug
    {
        private Debug() { }

        /// <summary>
        /// Teleports a vehicle onto a circular orbit about the body. The altitude is measured from
        /// the body's mean radius.
        /// </summary>
        [KRPCMethod]
        public static void SetCircularOrbit(Vehicle vehicle, Body body, double altitude)
        {
            // Only the body is checked here; a null vehicle is rejected later by LineColor, before
            // anything is queued.
            if (body is null)
                throw new ArgumentNullException("body");
            var parent = body.InternalBody;

            // The distance passed in is measured from the body's centre. For example, a mean
            // radius of 600,000 m plus an altitude of 80,000 m gives 680,000 m.
            Teleport(vehicle, global::KSA.Orbit.Create(parent, new OrbitData(Universe.GetElapsedTime(),
              parent.Mass, parent.MeanRadius + altitude, 0, 0, 0, 0), LineColor(vehicle)));
        }

        /// <summary>
        /// Teleports a vehicle onto the orbit with the given classical parameters.
        /// </summary>
        [KRPCMethod]
        public static void SetOrbit(Vehicle vehicle, Body body, double semiMajorAxis,
          double eccentricity, double inclination, double longitudeOfAscendingNode,
          double argumentOfPeriapsis, double meanAnomalyAtEpoch, double epoch)
        {
            if (body is null)
                throw new ArgumentNullException("body");

            Teleport(vehicle, Orbit.FromElements(body.InternalBody, semiMajorAxis, eccentricity,
              inclination, longitudeOfAscendingNode, argumentOfPeriapsis, meanAnomalyAtEpoch,
              epoch, LineColor(vehicle)));
        }

        /// <summary>
        /// Teleports a vehicle onto the surface of the body, at the given latitude and longitude.
        /// </summary>
        [KRPCMethod]
        public static void SetLanded(Vehicle vehicle, Body body, double latitude, double longitude)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            if (body is null)
                throw new ArgumentNullException("body");
            // Only Celestial bodies can be landed on; other bodies are rejected.
            var celestial = body.InternalBody as Celestial ?? throw new ArgumentException("The body has no surface");
            var internalVehicle = vehicle.InternalVehicle;
            var previous = internalVehicle.Orbit;
            internalVehicle.TeleportToLocation(celestial, latitude, longitude);
            WaitForTeleport(internalVehicle, previous, 10);
        }

        /// <summary>
        /// Teleports a vehicle to the given position, keeping its velocity. The position is given
        /// relative to the reference frame, typically a body reference frame.
        /// </summary>
        [KRPCMethod]
        public static void SetPosition(Vehicle vehicle, Tuple<double, double, double> position,
          ReferenceFrame referenceFrame)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            if (referenceFrame is null)
                throw new ArgumentNullException("referenceFrame");

            var internalVehicle = vehicle.InternalVehicle;
            // Keeps the current ecliptic velocity and replaces only the position.
            SetState(vehicle, referenceFrame.PositionToEcl(Vectors.ToVector(position)), internalVehicle.GetVelocityEcl());
        }

        /// <summary>
        /// Teleports a vehicle to the given velocity, keeping its position. The velocity is given
        /// relative to the reference frame, typically a body reference frame.
        /// </summary>
        [KRPCMethod]
        public static void SetVelocity(Vehicle vehicle, Tuple<double, double, double> velocity,
          ReferenceFrame referenceFrame)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            if (referenceFrame is null)
                throw new ArgumentNullException("referenceFrame");

            var position = vehicle.InternalVehicle.GetPositionEcl();
            SetState(vehicle, position, referenceFrame.VelocityToEcl(position, Vectors.ToVector(velocity)));
        }

        /// <summary>
        /// Converts an ecliptic state into the frame of the orbit's parent, and teleports the
        /// vehicle onto it.
        /// </summary>
        private static void SetState(Vehicle vehicle, double3 positionEcl, double3 velocityEcl)
        {
            var parent = vehicle.InternalVehicle.Orbit.Parent;
            // The ecliptic state is made relative to the parent and then rotated out of the
            // parent's CCE axes. CreateFromStateCci takes a position and velocity in the parent's
            // CCI frame.
            var inverse = QuaternionEx.Inverse(parent.GetCci2Cce());

            Teleport(vehicle, global::KSA.Orbit.CreateFromStateCci(parent, Universe.GetElapsedTime(),
              (positionEcl - parent.GetPositionEcl()).Transform(inverse),
              (velocityEcl - parent.GetVelocityEcl()).Transform(inverse), LineColor(vehicle)));
        }

        /// <summary>
        /// Teleports a vehicle to the given rotation, keeping its angular velocity.
        /// </summary>
        [KRPCMethod]
        public static void SetRotation(Vehicle vehicle, Tuple<double, double, double, double> rotation,
          ReferenceFrame referenceFrame)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            if (referenceFrame is null)
                throw new ArgumentNullException("referenceFrame");

            var internalVehicle = vehicle.InternalVehicle;
            // The requested rotation is for the helm. Combining it with the inverse of Helm2Body
            // gives the body rotation that the teleport input takes.
            var body2Cce = doubleQuat.Concatenate(QuaternionEx.Inverse(internalVehicle.Helm2Body),
              referenceFrame.RotationToEcl(Vectors.ToRotation(rotation)));
            InputEvents.TeleportInputBuffer.Add(new InputEvents.TeleportInputData
            {
                Vehicle = internalVehicle,
                Body2Cce = body2Cce
            });
            // q and -q are the same rotation, so the absolute dot product is compared. A value
            // near 1 means the rotation took effect.
            Waits.Until(() => Math.Abs(doubleQuat.Dot(internalVehicle.Body2Cce, body2Cce)) > 0.999999, 10);
        }

        /// <summary>
        /// Teleports a vehicle to the given angular velocity, keeping its rotation.
        /// </summary>
        [KRPCMethod]
        public static void SetAngularVelocity(Vehicle vehicle, Tuple<double, double, double> angularVelocity,
          ReferenceFrame referenceFrame)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            if (referenceFrame is null)
                throw new ArgumentNullException("referenceFrame");

            var internalVehicle = vehicle.InternalVehicle;
            var angularVelocityEcl = referenceFrame.AngularVelocityToEcl(Vectors.ToVector(angularVelocity));
            // Body rates are expressed in the vehicle's body axes, so the ecliptic vector is
            // rotated by the inverse of Body2Cce.
            var bodyRates = angularVelocityEcl.Transform(QuaternionEx.Inverse(internalVehicle.Body2Cce));
            InputEvents.TeleportInputBuffer.Add(new InputEvents.TeleportInputData
            {
                Vehicle = internalVehicle,
                BodyRates = bodyRates
            });
            Waits.Until(() => (internalVehicle.BodyRates - bodyRates).Length() < 1e-6, 10);
        }

        private static byte4 LineColor(Vehicle vehicle)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            return vehicle.InternalVehicle.Orbit.OrbitLineColor;
        }

        /// <summary>
        /// Teleports the vehicle onto the orbit and waits for the game to apply it.
        /// </summary>
        private static void Teleport(Vehicle vehicle, global::KSA.Orbit orbit)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            var internalVehicle = vehicle.InternalVehicle;
            var previous = internalVehicle.Orbit;
            InputEvents.TeleportInputBuffer.Add(new InputEvents.TeleportInputData
            {
                Vehicle = internalVehicle,
                Orbit = orbit
            });
            WaitForTeleport(internalVehicle, previous, 10);
        }

        private static void WaitForTeleport(global::KSA.Vehicle vehicle, global::KSA.Orbit previous, int updates)
        {
            // A different orbit object, compared by reference, shows the queued teleport was
            // applied. Comparing values would miss a teleport onto an orbit equal to the old one.
            if (!ReferenceEquals(vehicle.Orbit, previous))
            {
                KRPC.KSA.Utils.Waits.Until(() => false, 1);
                return;
            }
            if (updates == 0)
                throw new InvalidOperationException("The game could not place the vehicle on the orbit");
            // Retries on a later update with one less attempt. Starting at 10 gives up to 11
            // checks before the failure is thrown.
            throw new YieldException<Action>(() => WaitForTeleport(vehicle, previous, updates - 1));
        }

        /// <summary>
        /// Refills the propellant of the vehicle.
        /// </summary>
        [KRPCMethod]
        public static void FillResources(Vehicle vehicle)
        {
            ChangeResources(vehicle, true);
        }

        /// <summary>
        /// Empties the propellant of the vehicle.
        /// </summary>
        [KRPCMethod]
        public static void EmptyResources(Vehicle vehicle)
        {
            ChangeResources(vehicle, false);
        }

        private static void ChangeResources(Vehicle vehicle, bool refill)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            var internalVehicle = vehicle.InternalVehicle;
            float mass = internalVehicle.PropellantMass;
            InputEvents.VehicleResourcesChangeBuffer.Add(new InputEvents.VehicleResourcesChangeData
            {
                Vehicle = internalVehicle,
                Refill = refill,
                Empty = !refill
            });
            // Completion is seen only as a change in propellant mass from its value before the
            // request.
            Waits.Until(() => internalVehicle.PropellantMass != mass, 2);
        }

        /// <summary>
        /// Duplicates the vehicle as a new vehicle of the given name, placed one bounding sphere
        /// radius further out from the parent body, on the same velocity.
        /// </summary>
        [KRPCMethod]
        public static Vehicle DuplicateVehicle(Vehicle vehicle, string name)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("The name is empty");
            var internalVehicle = vehicle.InternalVehicle;
            // The name becomes the new vehicle's Id and is what WaitForVehicle looks up, so it
            // must not already be in use.
            if (Universe.CurrentSystem.All.TryGet(name, out _))
                throw new ArgumentException("The name is in use");
            var state = internalVehicle.Orbit.StateVectors;
            // Moves the copy outward along the radial direction by the bounding sphere radius. For
            // example, radius 5 m at position (7e6, 0, 0) gives (7000005, 0, 0). A zero position
            // gives no offset.
            var offset = (double)internalVehicle.Props.BoundingSphereRadiusBody * state.PositionCci.NormalizeOrZero();
            InputEvents.CreateVehicleBuffer.Add(new InputEvents.CreateVehicleData
            {
                System = internalVehicle.System,
                Parent = internalVehicle.Parent,
                Id = name,
                Body2Cce = internalVehicle.Body2Cce,
                BodyRates = internalVehicle.BodyRates,
                Root = internalVehicle.Parts.DeepCopy().Root,
                Orbit = global::KSA.Orbit.CreateFromStateCci(internalVehicle.Orbit.Parent,
                  state.StateTime, state.PositionCci + offset, state.VelocityCci,
                  internalVehicle.Orbit.OrbitLineColor)
            });
            return WaitForVehicle(name, 10);
        }

        private static Vehicle WaitForVehicle(string name, int updates)
        {
            if (Universe.CurrentSystem.All.TryGet(name, out var astronomical) &&
              astronomical is global::KSA.Vehicle newVehicle)
                return new Vehicle(newVehicle);
            if (updates == 0)
                throw new InvalidOperationException("The vehicle was not created");
            throw new YieldException<Func<Vehicle>>(() => WaitForVehicle(name, updates - 1));
        }

        /// <summary>
        /// Explodes the vehicle at its current position.
        /// </summary>
        [KRPCMethod]
        public static void ExplodeVehicle(Vehicle vehicle)
        {
            if (vehicle is null)
                throw new ArgumentNullException("vehicle");
            var internalVehicle = vehicle.InternalVehicle;
            InputEvents.VehicleExplodeBuffer.Add(new InputEvents.VehicleExplodeData
            {
                Vehicle = internalVehicle
            });
            // The vehicle counts as exploded once it no longer exists.
            Waits.Until(() => !Vehicles.Exists(internalVehicle), 10);
        }

        /// <summary>
        /// Shows the velocity arrows of the vehicles in the game, or hides them.
        /// </summary>
        [KRPCMethod]
        public static void ShowVelocityArrows(bool visible)
        {
            Universe.DisplayVelocityDebugArrows = visible;
        }

        private static readonly FieldInfo staticCommands =
          typeof(TerminalInterface).GetField("StaticCommandLibrary", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo objectCommands =
          typeof(TerminalInterface).GetField("CommandLibrary", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Looks in the static command library first, then in each per-object library. Both are
        /// read through the private fields above.
        /// </summary>
        private static bool HasCommand(TerminalInterface terminal, string name)
        {
            if (((System.Collections.IDictionary)staticCommands.GetValue(terminal)).Contains(name))
                return true;
            foreach (System.Collections.IDictionary library in
              ((System.Collections.IDictionary)objectCommands.GetValue(terminal)).Values)
            {
                if (library.Contains(name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs a game console command, as if it was entered into the ImGui developer console, and
        /// returns the lines that it printed. The command is the name of a game command with its
        /// arguments.
        /// </summary>
        [KRPCMethod]
        public static IList<string> RunCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                throw new ArgumentException("The command is empty");
            var terminal = Program.TerminalInterface ??
              throw new InvalidOperationException("The game has no console");
            // The command name is the first space-separated token. For example, "  warp  4" gives
            // "warp".
            string name = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            if (!HasCommand(terminal, name))
                throw new ArgumentException("No console command named " + name);
            var output = new List<string>();
            Action<string, TerminalInterfaceOutputType> handler = (text, type) => output.Add(text);
            terminal.OnOutput += handler;
            bool executed;
            try
            {
                executed = terminal.Execute(command);
            }
            finally
            {
                // Detached in finally, so that an exception from Execute does not leave the
                // handler attached and collecting later output.
                terminal.OnOutput -= handler;
            }
            if (!executed)
                throw new ArgumentException("The command failed: " + string.Join("\n", output));
            return output;
        }
    }
}
