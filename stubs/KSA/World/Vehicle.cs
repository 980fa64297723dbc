// Stands in for the game's vehicles: their orbit or landing, attitude, mass and geometry, the
// manual control inputs, situation, and the reference-frame helpers.
using System;
using System.Linq;
using BepuUtilities;
using Brutal.Numerics;

namespace KSA
{
    public enum Situation
    {
        Maneuvering,
        Freefall,
        Rolling,
        Landed,
        Sailing,
        Floating,
        Dragging,
        Bottomed
    }

    public static class SituationEx
    {
        /// <summary>
        /// Whether the vehicle is moved by its orbit (or the body's spin) rather than integrated.
        /// </summary>
        public static bool IsOnRails (Situation situation) =>
            situation is Situation.Freefall or Situation.Landed or Situation.Floating;
    }

    public enum VehicleControl
    {
        Controllable,
        NoControlModule,
        NoCrew,
        IncapacitatedCrew,
        ProbeCorePower,
        ProbeCoreOff,
        ProbeCoreFailed,
        ProbeCoreStormStandby,
        ProbeCoreReboot
    }

    public enum VehicleReferenceFrame
    {
        Inertial,
        Surface,
        Orbital,
        Target
    }

    public static class VehicleReferenceFrameEx
    {
        /// <summary>
        /// The velocity-local frame (x prograde, y towards the orbit normal, z radially out, which
        /// completes it) to CCI rotation; null when position and velocity are parallel or zero.
        /// </summary>
        public static doubleQuat? GetVlf2Cci (double3 positionCci, double3 velocityCci)
        {
            var x = velocityCci.NormalizeOrZero ();
            var y = double3.Cross (positionCci, velocityCci).NormalizeOrZero ();
            if (x == double3.Zero || y == double3.Zero)
                return null;
            return FromAxes (x, y, double3.Cross (x, y));
        }

        /// <summary>
        /// The east-north-up frame at a CCI position (x east, y north, z up) to CCI rotation;
        /// null at the centre or over a pole.
        /// </summary>
        public static doubleQuat? GetEnu2Cci (double3 positionCci)
        {
            var up = positionCci.NormalizeOrZero ();
            var east = double3.Cross (double3.UnitZ, up).NormalizeOrZero ();
            if (up == double3.Zero || east == double3.Zero)
                return null;
            return FromAxes (east, double3.Cross (up, east), up);
        }

        /// <summary>
        /// The east-north-up frame in body-style axes (x east, y south, z down), in which a
        /// positive pitch raises the nose above the horizon and a positive yaw turns it from east
        /// towards south, to CCI rotation; null where GetEnu2Cci is.
        /// </summary>
        public static doubleQuat? GetEnuBody2Cci (double3 positionCci) =>
            GetEnu2Cci (positionCci) is { } enu2Cci ? doubleQuat.Concatenate (doubleQuat.CreateFromAxisAngle (double3.UnitX, Math.PI), enu2Cci) : null;

        /// <summary>
        /// The rotation whose columns are the given orthonormal axes.
        /// </summary>
        internal static doubleQuat FromAxes (double3 x, double3 y, double3 z)
        {
            double trace = x.X + y.Y + z.Z;
            doubleQuat q;
            if (trace > 0) {
                double s = Math.Sqrt (trace + 1) * 2;
                q = new doubleQuat ((y.Z - z.Y) / s, (z.X - x.Z) / s, (x.Y - y.X) / s, s / 4);
            } else if (x.X > y.Y && x.X > z.Z) {
                double s = Math.Sqrt (1 + x.X - y.Y - z.Z) * 2;
                q = new doubleQuat (s / 4, (y.X + x.Y) / s, (z.X + x.Z) / s, (y.Z - z.Y) / s);
            } else if (y.Y > z.Z) {
                double s = Math.Sqrt (1 + y.Y - x.X - z.Z) * 2;
                q = new doubleQuat ((y.X + x.Y) / s, s / 4, (z.Y + y.Z) / s, (z.X - x.Z) / s);
            } else {
                double s = Math.Sqrt (1 + z.Z - x.X - y.Y) * 2;
                q = new doubleQuat ((z.X + x.Z) / s, (z.Y + y.Z) / s, s / 4, (x.Y - y.X) / s);
            }
            return q.Normalized ();
        }
    }

    /// <summary>
    /// The pilot's manual inputs.
    /// </summary>
    public struct ManualControlInputs
    {
        public float EngineThrottle { get; set; }
        public bool EngineOn { get; set; }
        public ThrusterMapFlags ThrusterCommandFlags { get; set; }
    }

    /// <summary>
    /// A name hash, as used for kittens and seat assignments.
    /// </summary>
    public readonly struct KeyHash : IEquatable<KeyHash>
    {
        readonly ulong value;

        KeyHash (ulong value)
        {
            this.value = value;
        }

        public static KeyHash Zero => default;

        /// <summary>
        /// FNV-1a over the characters of the name.
        /// </summary>
        public static KeyHash Of (string name)
        {
            ulong hash = 14695981039346656037;
            foreach (var c in name) {
                hash ^= c;
                hash *= 1099511628211;
            }
            return new KeyHash (hash);
        }

        public static bool operator == (KeyHash a, KeyHash b) => a.value == b.value;
        public static bool operator != (KeyHash a, KeyHash b) => a.value != b.value;
        public bool Equals (KeyHash other) => value == other.value;
        public override bool Equals (object obj) => obj is KeyHash other && Equals (other);
        public override int GetHashCode () => value.GetHashCode ();
    }

    /// <summary>
    /// Drag area of the vehicle: frontal area along the body x axis, side area across it.
    /// </summary>
    public readonly struct DragArea
    {
        public DragArea (double frontal, double side)
        {
            Frontal = frontal;
            Side = side;
        }

        public double Frontal { get; }
        public double Side { get; }

        /// <summary>
        /// Drag coefficient × area, in m², for flow along a body-axis direction.
        /// </summary>
        public double ComputeCdA (double3 direction)
        {
            var d = direction.NormalizeOrZero ();
            return Math.Abs (d.X) * Frontal + Math.Sqrt (d.Y * d.Y + d.Z * d.Z) * Side;
        }
    }

    /// <summary>
    /// Geometry of the vehicle, computed from its parts (cylinders stacked along the body x axis).
    /// </summary>
    public readonly struct VehicleProperties
    {
        readonly double boundingRadiusAsmb;

        internal VehicleProperties (PartTree tree, double3 centerOfMassAsmb)
        {
            var parts = tree.Parts.ToArray ();
            double frontal = 0, side = 0, volume = 0, area = 0, bounding = 0, boundingAsmb = 0;
            double3 centre = double3.Zero;
            foreach (var part in parts) {
                frontal = Math.Max (frontal, Math.PI * part.Radius * part.Radius);
                side += 2 * part.Radius * part.Length;
                volume += Math.PI * part.Radius * part.Radius * part.Length;
                area += 2 * Math.PI * part.Radius * (part.Length + part.Radius);
                double reach = part.Radius + part.Length / 2;
                bounding = Math.Max (bounding, (part.PositionVehicleAsmb - centerOfMassAsmb).Length () + reach);
                boundingAsmb = Math.Max (boundingAsmb, part.PositionVehicleAsmb.Length () + reach);
                centre += part.PositionVehicleAsmb;
            }
            if (parts.Length > 0)
                centre /= parts.Length;
            AerodynamicCdABody = new DragArea (frontal, side);
            TotalVolume = volume;
            TotalSurfaceArea = area;
            BoundingSphereRadiusBody = (float)bounding;
            MassToGeometryAsmb = float3.Pack (centre - centerOfMassAsmb);
            boundingRadiusAsmb = boundingAsmb;
        }

        public float BoundingSphereRadiusBody { get; }
        public double TotalVolume { get; }
        public double TotalSurfaceArea { get; }
        public DragArea AerodynamicCdABody { get; }

        /// <summary>
        /// From the centre of mass to the geometric centre.
        /// </summary>
        public float3 MassToGeometryAsmb { get; }

        public double ComputeBoundingSphereRadiusAsmb () => boundingRadiusAsmb;
    }

    /// <summary>
    /// Mass, centre of mass (offset from the frame's origin) and inertia about the centre of mass.
    /// </summary>
    public struct MassProps
    {
        public MassProps (float mass, float3 offset, Symmetric3x3 inertia)
        {
            Mass = mass;
            Offset = offset;
            Inertia = inertia;
        }

        public float Mass { get; set; }
        public float3 Offset { get; set; }
        public Symmetric3x3 Inertia { get; set; }
    }

    public struct MassPropsResult
    {
        public MassPropsResult (MassProps props)
        {
            Props = props;
        }

        public MassProps Props { get; set; }
    }

    /// <summary>
    /// Surroundings of a vehicle: static pressure in Pa, density in kg/m³, and the part
    /// volume under the ocean surface in m³.
    /// </summary>
    public readonly struct PhysicsEnvironment
    {
        public PhysicsEnvironment (float pressure, float density, double oceanVolume)
        {
            AtmosphericPressure = pressure;
            AtmosphericDensity = density;
            OceanVolume = oceanVolume;
        }

        public float AtmosphericPressure { get; }
        public float AtmosphericDensity { get; }
        public double OceanVolume { get; }
    }

    /// <summary>
    /// Loads felt by the structure: g-load and dynamic pressure (Pa), peak since launch and the
    /// limit the structure takes.
    /// </summary>
    public class StructuralLoad
    {
        public double PeakGLoad { get; internal set; }
        public double MaxGLoad { get; set; } = 15;
        public double PeakDynamicPressure { get; internal set; }
        public double MaxDynamicPressure { get; set; } = 80000;
    }

    /// <summary>
    /// A vehicle: a tree of parts that orbits a body, or rests on its surface.
    /// </summary>
    public partial class Vehicle : Astronomical, IOrbiter, IFollowable
    {
        public const double StandardGravity = 9.80665;

        /// <summary>
        /// Whether a zone has a kitten who can carry supplies: one who can, none aboard, or only
        /// incapacitated ones.
        /// </summary>
        public enum SupplyCarrier
        {
            Ok,
            Unavailable,
            Incapacitated
        }

        internal ManualControlInputs _manualControlInputs;
        internal VehicleControl _control;

        /// <summary>
        /// Where the vehicle rests, in the parent's body-fixed axes; null when not landed.
        /// </summary>
        internal double3? landedCcf;
        double3 previousRates;
        bool stabilization;

        public Vehicle (string id, PartTree parts, Orbit orbit)
        {
            Id = id;
            Parts = parts;
            parts.OwningVehicle = this;
            Orbit = orbit;
            LaunchGameTime = Universe.GetElapsedTime ();
            HasLaunched = true;
        }

        public PartTree Parts { get; }
        public Orbit Orbit { get; private set; }
        public IParentBody Parent => Orbit.Parent;
        public doubleQuat Helm2Body { get; set; } = doubleQuat.Identity;
        public doubleQuat Body2Cce { get; set; } = doubleQuat.Identity;

        /// <summary>
        /// Angular velocity in body axes, rad/s.
        /// </summary>
        public double3 BodyRates { get; set; }
        public double3 GetBodyRates () => BodyRates;

        /// <summary>
        /// Non-gravitational acceleration over the last step, in body axes (m/s²).
        /// </summary>
        public double3 AccelerationBody { get; private set; }
        public double3 AngularAccelerationBody { get; private set; }

        /// <summary>
        /// Thrust in body axes (N), set by the engines each step.
        /// </summary>
        public double3 ThrustBody { get; internal set; }

        public UniverseTime LaunchGameTime { get; internal set; }
        public bool HasLaunched { get; internal set; }
        public bool LightsOn { get; private set; }
        public IOrbiter Target { get; private set; }
        public Part TargetPart { get; private set; }
        public StructuralLoad StructuralLoad { get; } = new ();

        public bool IsControllable => _control == VehicleControl.Controllable;
        public bool HasControlModule => _control != VehicleControl.NoControlModule;
        public bool IsDebris => !HasControlModule;

        public double MeanRadius => Props.BoundingSphereRadiusBody;

        /// <summary>
        /// Inert mass properties with the propellant mass added.
        /// </summary>
        public MassProps TotalMassPropsAsmb
        {
            get {
                var props = Parts.ComputeInertMassPropertiesAsmb ().Props;
                props.Mass += PropellantMass;
                return props;
            }
        }

        public MassProps TotalMassPropsBody
        {
            get {
                var props = TotalMassPropsAsmb;
                props.Offset = default;
                return props;
            }
        }

        public float TotalMass => TotalMassPropsAsmb.Mass;

        public VehicleProperties Props => new (Parts, double3.Unpack (Parts.ComputeInertMassPropertiesAsmb ().Props.Offset));

        public double3 GetPositionCci () => landedCcf.HasValue ? landedCcf.Value.Transform (Parent.GetCci2Ccf ().Inverse ()) : Orbit.StateVectors.PositionCci;

        public double3 GetVelocityCci () => landedCcf.HasValue ? SurfaceFrameVelocity (GetPositionCci ()) : Orbit.StateVectors.VelocityCci;

        public double3 GetPositionEcl () => Parent.GetPositionEcl () + GetPositionCci ().Transform (Parent.GetCci2Cce ());

        public double3 GetVelocityEcl () => Parent.GetVelocityEcl () + GetVelocityCci ().Transform (Parent.GetCci2Cce ());

        /// <summary>
        /// Velocity of the body's surface (spinning with it) at a CCI position.
        /// </summary>
        double3 SurfaceFrameVelocity (double3 positionCci) =>
            double3.Cross (new double3 (0, 0, Parent.GetAngularVelocity ()), positionCci);

        public double3 GetSurfaceVelocityCci () => GetVelocityCci () - SurfaceFrameVelocity (GetPositionCci ());

        public double GetSurfaceSpeed () => GetSurfaceVelocityCci ().Length ();

        public double GetBarometricAltitude () => GetPositionCci ().Length () - Parent.MeanRadius;

        /// <summary>
        /// Height above the terrain or the ocean surface, whichever is higher.
        /// </summary>
        public double GetRadarAltitude () => GetBarometricAltitude () - SurfaceHeight ();

        double SurfaceHeight ()
        {
            if (Parent is not Celestial body)
                return 0;
            return body.GetTerrainHeightFromDirCcf (GetPositionCci ().Transform (Parent.GetCci2Ccf ()), false);
        }

        double Density => Parent.GetPhysicalAtmosphere ()?.ComputeDensityAtAltitude (GetBarometricAltitude ()) ?? 0;

        public double ComputeDynamicPressure () => 0.5 * Density * GetSurfaceVelocityCci ().LengthSquared ();

        public PhysicsEnvironment PhysicsEnvironment
        {
            get {
                double altitude = GetBarometricAltitude ();
                var atmosphere = Parent.GetPhysicalAtmosphere ();
                double pressure = atmosphere?.ComputePressureAtAltitude (altitude) ?? 0;
                double submerged = 0;
                var ocean = Parent.GetOceanReference ();
                if (ocean != null && altitude - ocean.Level < MeanRadius)
                    submerged = Props.TotalVolume * Math.Clamp ((MeanRadius - (altitude - ocean.Level)) / (2 * MeanRadius), 0, 1);
                return new PhysicsEnvironment ((float)pressure, (float)Density, submerged);
            }
        }

        public Situation Situation
        {
            get {
                if (landedCcf.HasValue) {
                    var ocean = Parent.GetOceanReference ();
                    bool overOcean = ocean != null && Parent is Celestial body &&
                        body.GetTerrainHeightFromDirCcf (landedCcf.Value, true) < ocean.Level;
                    return overOcean ? Situation.Floating : Situation.Landed;
                }
                return ThrustBody != double3.Zero ? Situation.Maneuvering : Situation.Freefall;
            }
        }

        public bool CanRecover => landedCcf.HasValue && Parent == System?.HomeBody;

        /// <summary>
        /// Removes a vehicle resting on the home body from the universe.
        /// </summary>
        public void Recover ()
        {
            if (CanRecover)
                Remove ();
        }

        internal void Remove ()
        {
            System?.Remove (this);
            if (Program.ControlledVehicle == this)
                Program.ControlledVehicle = null;
            var camera = Program.MainViewport?.GetCamera ();
            if (camera?.Following == this)
                camera.SetFollow (null, false, false, false);
        }

        public doubleQuat GetHelm2Cce () => doubleQuat.Concatenate (Helm2Body, Body2Cce);
        public doubleQuat GetHelm2Cci () => doubleQuat.Concatenate (GetHelm2Cce (), Parent.GetCci2Cce ().Inverse ());

        /// <summary>
        /// Body axes to ecliptic axes (CCE shares the ecliptic axes).
        /// </summary>
        public doubleQuat GetBodyFixed2Ecl () => Body2Cce;

        /// <summary>
        /// Assembly coordinates to camera-relative ecliptic ones, with the vehicle's centre of mass
        /// at the given offset from the camera.
        /// </summary>
        public double4x4 GetMatrixAsmb2Ego (double3 offsetEgo)
        {
            var centerOfMass = double3.Unpack (Parts.ComputeInertMassPropertiesAsmb ().Props.Offset);
            return double4x4.FromRotationTranslation (Body2Cce, offsetEgo - centerOfMass.Transform (Body2Cce));
        }

        public void SetTarget (IOrbiter target, Part part)
        {
            Target = target;
            TargetPart = part;
        }

        public float GetManualThrottle () => _manualControlInputs.EngineThrottle;
        public bool IsStabilizationOn () => stabilization;
        public void SetStabilization (bool on) => stabilization = on;
        public void ToggleLights () => LightsOn = !LightsOn;

        /// <summary>
        /// Separates a part and the parts below it into a new vehicle, where that part was, with
        /// the same velocity, attitude and rates; the new vehicle joins the system.
        /// </summary>
        internal Vehicle Split (Part subtreeRoot)
        {
            var offsetAsmb = subtreeRoot.PositionVehicleAsmb - double3.Unpack (Parts.ComputeInertMassPropertiesAsmb ().Props.Offset);
            var offsetCci = offsetAsmb.Transform (Body2Cce).Transform (Parent.GetCci2Cce ().Inverse ());
            var position = GetPositionCci ();
            var velocity = GetVelocityCci ();
            var tree = Parts.Detach (subtreeRoot);
            var id = Id + " Debris";
            for (int n = 2; System.All.TryGet (id, out _); n++)
                id = $"{Id} Debris {n}";
            var vehicle = new Vehicle (id, tree, Orbit.CreateFromStateCci (Parent, Universe.GetElapsedTime (), position + offsetCci, velocity, Orbit.OrbitLineColor)) {
                Body2Cce = Body2Cce,
                BodyRates = BodyRates
            };
            System.Add (vehicle);
            return vehicle;
        }

        internal void SetOrbit (Orbit orbit)
        {
            Orbit = orbit;
            landedCcf = null;
        }

        /// <summary>
        /// Puts the vehicle at rest on a body's surface at a latitude and longitude in degrees.
        /// </summary>
        public void TeleportToLocation (Celestial body, double latitude, double longitude)
        {
            var direction = body.GetDirCcfFromLatLon (latitude, longitude);
            double height = body.GetTerrainHeightFromDirCcf (direction, false);
            landedCcf = direction * (body.MeanRadius + height + MeanRadius);
            var positionCci = landedCcf.Value.Transform (body.GetCci2Ccf ().Inverse ());
            Orbit = Orbit.CreateFromStateCci (body, Universe.GetElapsedTime (), positionCci,
                double3.Cross (new double3 (0, 0, body.GetAngularVelocity ()), positionCci), Orbit.OrbitLineColor);
        }

        /// <summary>
        /// Moves the vehicle over a game-time step: turns it by its body rates, and either keeps it
        /// on its orbit (or on the surface), or integrates thrust, drag and gravity and replaces
        /// its orbit. Crossing a sphere of influence, or reaching the surface, changes the orbit.
        /// </summary>
        internal void Solve (double dt)
        {
            UpdateControl ();
            if (dt <= 0)
                return;
            if (stabilization)
                BodyRates *= Math.Exp (-dt);
            double angle = BodyRates.Length () * dt;
            if (angle > 0)
                Body2Cce = doubleQuat.Concatenate (doubleQuat.CreateFromAxisAngle (BodyRates.Normalized (), angle), Body2Cce).Normalized ();
            AngularAccelerationBody = (BodyRates - previousRates) / dt;
            previousRates = BodyRates;

            var now = Universe.GetElapsedTime ();
            var start = now + (-dt);
            double mass = Math.Max (TotalMass, 1e-3);
            var position = landedCcf.HasValue ? GetPositionCci () : Orbit.GetStateVectorsAt (start).PositionCci;
            var velocity = landedCcf.HasValue ? GetVelocityCci () : Orbit.GetStateVectorsAt (start).VelocityCci;
            var drag = double3.Zero;
            double dynamicPressure = ComputeDynamicPressure ();
            if (dynamicPressure > 0) {
                var flow = -GetSurfaceVelocityCci ().NormalizeOrZero ();
                var flowBody = flow.Transform (Parent.GetCci2Cce ()).Transform (Body2Cce.Inverse ());
                drag = flowBody * (dynamicPressure * Props.AerodynamicCdABody.ComputeCdA (flowBody));
            }
            AccelerationBody = (ThrustBody + drag) / mass;
            double gLoad = AccelerationBody.Length () / StandardGravity;
            StructuralLoad.PeakGLoad = Math.Max (StructuralLoad.PeakGLoad, gLoad);
            StructuralLoad.PeakDynamicPressure = Math.Max (StructuralLoad.PeakDynamicPressure, dynamicPressure);

            var accelerationCci = AccelerationBody.Transform (Body2Cce).Transform (Parent.GetCci2Cce ().Inverse ());
            if (landedCcf.HasValue) {
                double gravity = Parent.Mu / position.LengthSquared ();
                if (double3.Dot (accelerationCci, position.Normalized ()) <= gravity)
                    return;
                landedCcf = null;
                HasLaunched = true;
                LaunchGameTime = now;
            }
            if (AccelerationBody != double3.Zero) {
                // Semi-implicit Euler, in steps of at most a second of game time.
                int steps = (int)Math.Ceiling (dt);
                double h = dt / steps;
                double mu = Parent.Mu;
                for (int i = 0; i < steps; i++) {
                    velocity += (accelerationCci - position * (mu / Math.Pow (position.Length (), 3))) * h;
                    position += velocity * h;
                }
                Orbit = Orbit.CreateFromStateCci (Parent, now, position, velocity, Orbit.OrbitLineColor);
            } else {
                position = Orbit.StateVectors.PositionCci;
                velocity = Orbit.StateVectors.VelocityCci;
            }
            if (Parent is Celestial surfaceBody) {
                var ccf = position.Transform (Parent.GetCci2Ccf ());
                double ground = surfaceBody.MeanRadius + surfaceBody.GetTerrainHeightFromDirCcf (ccf, false);
                if (ccf.Length () < ground + MeanRadius && double3.Dot (velocity - SurfaceFrameVelocity (position), position) < 0) {
                    landedCcf = ccf.Normalized () * (ground + MeanRadius);
                    var restCci = landedCcf.Value.Transform (Parent.GetCci2Ccf ().Inverse ());
                    Orbit = Orbit.CreateFromStateCci (Parent, now, restCci, SurfaceFrameVelocity (restCci), Orbit.OrbitLineColor);
                    return;
                }
            }
            ChangeSphereOfInfluence (position, velocity, now);
        }

        /// <summary>
        /// Works out who controls the vehicle (a kitten on EVA controls itself): parts with seats
        /// or avionics are its control modules; a fit kitten in a seat controls it, else the
        /// avionics do, while their power consumer is on.
        /// </summary>
        void UpdateControl ()
        {
            if (this is KittenEva)
                return;
            var avionics = Parts.Modules.Get<Avionics> ().ToArray ();
            var now = Universe.GetElapsedTime ();
            var crew = Crew.Where (seat => seat.AssignedKittenHash != KeyHash.Zero)
                .Select (seat => Universe.KittenRoster.Find (seat.AssignedKittenHash)).Where (kitten => kitten != null).ToArray ();
            var status = avionics.SelectMany (module => PartModules.Own<PowerConsumer> (module.Part))
                .Select (consumer => consumer.ComputeStatus (Parts)).ToArray ();
            if (avionics.Length == 0 && Crew.Length == 0)
                _control = VehicleControl.NoControlModule;
            else if (crew.Any (kitten => !kitten.Kia && !kitten.Condition.IsIncapacitated (now)))
                _control = VehicleControl.Controllable;
            else if (avionics.Length == 0)
                _control = crew.Length > 0 ? VehicleControl.IncapacitatedCrew : VehicleControl.NoCrew;
            else if (status.Length == 0 || status.Any (x => x is PowerStatus.On or PowerStatus.Low))
                _control = VehicleControl.Controllable;
            else
                _control = status.Contains (PowerStatus.Failed) ? VehicleControl.ProbeCoreFailed
                    : status.Contains (PowerStatus.Rebooting) ? VehicleControl.ProbeCoreReboot
                    : status.Contains (PowerStatus.Standby) ? VehicleControl.ProbeCoreStormStandby
                    : status.Contains (PowerStatus.Off) ? VehicleControl.ProbeCoreOff
                    : VehicleControl.ProbeCorePower;
        }

        void ChangeSphereOfInfluence (double3 position, double3 velocity, UniverseTime now)
        {
            if (position.Length () > Parent.SphereOfInfluence && Parent is IOrbiter { Orbit: not null } parent) {
                var parentState = parent.Orbit.StateVectors;
                var grandParent = parent.Orbit.Parent;
                var toCci = grandParent.GetCci2Cce ().Inverse ();
                Orbit = Orbit.CreateFromStateCci (grandParent, now,
                    parentState.PositionCci + position.Transform (Parent.GetCci2Cce ()).Transform (toCci),
                    parentState.VelocityCci + velocity.Transform (Parent.GetCci2Cce ()).Transform (toCci), Orbit.OrbitLineColor);
                return;
            }
            foreach (var child in Parent.Children.OfType<AstronomicalBody> ()) {
                if (child.Orbit == null)
                    continue;
                var childState = child.Orbit.StateVectors;
                var offset = position - childState.PositionCci;
                if (offset.Length () >= child.SphereOfInfluence)
                    continue;
                var toCci = child.GetCci2Cce ().Inverse ();
                Orbit = Orbit.CreateFromStateCci (child, now,
                    offset.Transform (Parent.GetCci2Cce ()).Transform (toCci),
                    (velocity - childState.VelocityCci).Transform (Parent.GetCci2Cce ()).Transform (toCci), Orbit.OrbitLineColor);
                return;
            }
        }
    }
}
