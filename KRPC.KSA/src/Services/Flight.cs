using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Service.KRPC;
using KRPC.Utils;
using KSA;
using QuaternionEx = KSA.QuaternionEx;
using InvalidOperationException = KRPC.Service.KRPC.InvalidOperationException;

namespace KRPC.KSA.Services {
    /// <summary>
    /// Measurements of a vehicle that is in flight around a planet or moon, with
    /// an atmosphere. Obtained from <see cref="Vehicle.Flight"/>.
    /// </summary>
    [KRPCClass (Service = "KSA", GameScene = GameScene.Flight)]
    public partial class Flight : Equatable<Flight>, IGameObjectState {
        /// <summary>
        /// Equality and hashing use this vehicle reference.
        /// </summary>
        private readonly global::KSA.Vehicle vehicle;

        internal Flight (global::KSA.Vehicle vehicle) {
            this.vehicle = vehicle;
        }

        public override bool Equals (Flight other) =>
            other is not null && vehicle == other.vehicle;

        /// <inheritdoc/>
        public GameObjectState GameObjectState => Vehicles.StateOf (vehicle);

        /// <inheritdoc/>
        public override int GetHashCode () => vehicle.GetHashCode ();

        /// <summary>
        /// Every readout resolves the vehicle through a fresh Vehicle wrapper rather than using the
        /// field directly, so whatever that accessor does runs on each read.
        /// </summary>
        private global::KSA.Vehicle InternalVehicle => new Vehicle (vehicle).InternalVehicle;

        /// <summary>
        /// The altitude above the surface of the planet or moon using the planet's mean radius,
        /// in meters.
        /// </summary>
        [KRPCProperty]
        public double MeanAltitude => InternalVehicle.GetBarometricAltitude ();

        /// <summary>
        /// The true ground distance to the surface of the terrain on the current side of
        /// the planet or moon, in meters.
        /// </summary>
        [KRPCProperty]
        public double SurfaceAltitude => InternalVehicle.GetRadarAltitude ();

        /// <summary>
        /// The speed of the vehicle relative to the surface of the planet or moon, in meters per second.
        /// </summary>
        [KRPCProperty]
        public float Speed => (float)InternalVehicle.GetSurfaceSpeed ();

        /// <summary>
        /// The speed of the vehicle parallel to the surface of the planet or moon, in meters per second.
        /// </summary>
        [KRPCProperty]
        public float HorizontalSpeed {
            get {
                // One lookup serves both speeds, so they come from the same vehicle reference.
                var vehicle = InternalVehicle;
                var speed = vehicle.GetSurfaceSpeed ();
                var vertical = VerticalSpeedOf (vehicle);
                // The clamp keeps rounding from making vertical exceed total speed, which would
                // make the square root NaN. For example, speed 100 and vertical 60 give sqrt(10000
                // − 3600) = 80.
                return (float)double.Sqrt (Math.Max (0, speed * speed - vertical * vertical));
            }
        }

        /// <summary>
        /// The speed of the vehicle relative to the surface of the planet or moon along 
        /// the planet's radial axis (i.e. perpendicular to the surface). Positive if ascending, 
        /// negative if descending, in meters per second.
        /// </summary>
        [KRPCProperty]
        public float VerticalSpeed => (float)VerticalSpeedOf (InternalVehicle);

        /// <summary>
        /// This is the projection of the surface velocity onto the outward radial unit vector, so
        /// it is positive when moving away from the body centre.
        /// </summary>
        private static double VerticalSpeedOf (global::KSA.Vehicle v) =>
            double3.Dot (v.GetSurfaceVelocityCci (), double3.Normalize (v.GetPositionCci ()));

        /// <summary>
        /// The pitch angle of the vehicle relative to the surface of the planet or moon, in degrees.
        /// A value between -90° and +90°, positive if the vehicle is pointing above the horizon.
        /// A pitch of 0° is horizontal.
        /// </summary>
        [KRPCProperty]
        public float Pitch => (float)RadiansToDegrees (Attitude.Y);

        /// <summary>
        /// The heading of the vehicle, in degrees, in the range [0, 360].
        /// </summary>
        [KRPCProperty]
        public float Heading => (float)YawToHeading (Attitude.Z);

        /// <summary>
        /// The roll angle of the vehicle relative to the surface of the planet or moon, in degrees.
        /// A value between -180° and +180°.
        /// </summary>
        [KRPCProperty]
        public float Roll => (float)RadiansToDegrees (Attitude.X);

        private double3 Attitude => AttitudeOf (InternalVehicle);

        /// <summary>
        /// A yaw of 0 maps to heading 90. C# % keeps the sign of the dividend, so negative results
        /// are shifted up: a yaw of −π gives −180 + 90 = −90, which becomes 270. The result lies in
        /// [0, 360).
        /// </summary>
        internal static double YawToHeading (double yaw) {
            var heading = (RadiansToDegrees (yaw) + 90) % 360;
            return heading < 0 ? heading + 360 : heading;
        }

        /// <summary>
        /// This inverts YawToHeading without wrapping: heading 90 gives yaw 0, and heading 0 gives
        /// −π/2.
        /// </summary>
        internal static double HeadingToYaw (double heading) =>
            (heading - 90) * (Math.PI / 180);

        /// <summary>
        /// Returns roll, pitch and yaw in X, Y and Z, relative to the local east-north-up frame.
        /// All three are NaN when no such frame can be built at the position.
        /// </summary>
        internal static double3 AttitudeOf (global::KSA.Vehicle v) {
            var enu = VehicleReferenceFrameEx.GetEnuBody2Cci (v.Orbit.StateVectors.PositionCci);
            if (enu is null)
                return new (Double.NaN, Double.NaN, Double.NaN);

            var relative = doubleQuat.Concatenate (v.GetHelm2Cci (), QuaternionEx.Inverse (enu.Value));
            return relative.ToRollPitchYawRadians ();
        }

        /// <summary>
        /// This is the position in the parent's rotating frame, so latitude, longitude, biome and
        /// terrain follow the body's spin.
        /// </summary>
        private double3 PositionCcf {
            get {
                var vehicle = InternalVehicle;
                return vehicle.GetPositionCci ().Transform (vehicle.Orbit.Parent.GetCci2Ccf ());
            }
        }

        /// <summary>
        /// The latitude of the vehicle relative to the planet or moon, in degrees.
        /// A value between -90° and +90°.
        /// </summary>
        [KRPCProperty]
        public double Latitude => Celestial.GetLatitudeFromCcf (PositionCcf);

        /// <summary>
        /// The longitude of the vehicle relative to the planet or moon, in degrees.
        /// A value between -180° to +180°.
        /// </summary>
        [KRPCProperty]
        public double Longitude => Celestial.GetLongitudeFromCcf (PositionCcf);

        /// <summary>
        /// The named biome the vehicle is currently over, or <c>null</c> if the vehicle is
        /// not orbiting a celestial body.
        /// </summary>
        [KRPCProperty (Nullable = true)]
        public string Biome {
            get {
                // Biome lookup needs a Celestial parent; any other parent type yields null.
                if (InternalVehicle.Orbit.Parent is not global::KSA.Celestial parent)
                    return null;
                // A zero position gives a zero direction rather than NaN.
                return Body.BiomeAt (parent, PositionCcf.NormalizeOrZero ());
            }
        }

        /// <summary>
        /// The total hydrostatic pressure acting upon the exterior of the vehicle, in pascals.
        /// </summary>
        [KRPCProperty]
        public float StaticPressure => InternalVehicle.PhysicsEnvironment.AtmosphericPressure;

        /// <summary>
        /// The current density of the exterior atmosphere, in kilograms per cubic meter.
        /// </summary>
        [KRPCProperty]
        public float AtmosphereDensity => InternalVehicle.PhysicsEnvironment.AtmosphericDensity;

        /// <summary>
        /// The static (ambient) temperature of the atmosphere around the vehicle.
        /// </summary>
        [KRPCProperty]
        public float StaticAirTemperature {
            get {
                var atmosphere = AtmosphereAtVehicle (out var altitude);
                // Reports 0 when the vehicle is above the atmosphere or the body has none.
                return atmosphere is null ? 0 : (float)atmosphere.ComputeTemperatureAtAltitude (altitude);
            }
        }

        /// <summary>
        /// The propagation speed of sound in the atmosphere around the vehicle at its current
        /// location.
        /// </summary>
        [KRPCProperty]
        public float SpeedOfSound {
            get {
                var atmosphere = AtmosphereAtVehicle (out var altitude);
                return atmosphere is null ? 0 : (float)atmosphere.Mixture.ComputeSpeedOfSound (
                    atmosphere.ComputeTemperatureAtAltitude (altitude));
            }
        }

        /// <summary>
        /// Altitude is clamped at 0 so the atmosphere is never queried below the mean radius. Null
        /// is returned when there is no atmosphere or the vehicle is at or above its height, and
        /// callers turn null into 0.
        /// </summary>
        private PhysicalAtmosphere AtmosphereAtVehicle (out double altitude) {
            var vehicle = InternalVehicle;
            var parent = vehicle.Orbit.Parent;
            altitude = Math.Max (vehicle.GetPositionCci ().Length () - parent.MeanRadius, 0);
            var atmosphere = parent.GetPhysicalAtmosphere ();
            return atmosphere is not null && altitude < atmosphere.Height ? atmosphere : null;
        }

        /// <summary>
        /// The instantaneous ratio of the vehicle's speed to the propagation speed of sound,
        /// relative to the planet or moon, using the properties of its current atmospheric location.
        /// </summary>
        [KRPCProperty]
        public float Mach {
            get {
                var speed = SpeedOfSound;
                // A speed of sound of 0, meaning no atmosphere, gives Mach 0 instead of a division
                // by zero.
                return speed > 0 ? Speed / speed : 0;
            }
        }

        /// <summary>
        /// Conditions of the atmosphere surrounding the vehicle.
        /// </summary>
        [KRPCProperty]
        public OutsideAir OutsideAir => InternalVehicle.GetOutsideAir ().Map<OutsideAir> ();

        /// <summary>
        /// Total whole-body ionizing radiation dose rate at the vehicle's current
        /// position and state, in sieverts per second.
        /// </summary>
        [KRPCProperty]
        public float DoseRate {
            get {
                var vehicle = InternalVehicle;
                var positionCci = vehicle.GetPositionCci ();
                var positionEcl = vehicle.GetPositionEcl ();
                var rates = Radiation.ComputeDoseRates (vehicle.Parent, positionCci, positionEcl, Double.NaN);
                var events = ParticleEvents.ComputeDoseRate (positionEcl, vehicle.Parent,
                    rates.StarExposure, Universe.GetElapsedSeconds (), doseTerms);
                // This is the sum of the base dose rate and the particle-event contribution at the
                // same instant.
                return (float)(rates.Total + events).Value ();
            }
        }

        /// <summary>
        /// Average whole-body ionizing radiation dose rate over the vehicle's current
        /// orbit, in sieverts per second; <c>NaN</c> if no complete average is available yet.
        /// </summary>
        [KRPCProperty]
        public float OrbitAverageDoseRate {
            get {
                var vehicle = InternalVehicle;
                // The averaging state lives in a static cache, so results depend on earlier calls
                // for any vehicle. Any status other than Complete gives NaN.
                var orbitDose = Radiation.ComputeOrbitDoseRates (vehicle, orbitDoseAverages, Double.NaN);
                if (orbitDose.Status != OrbitDoseStatus.Complete)
                    return Single.NaN;
                var rates = orbitDose.Rates;
                var events = ParticleEvents.ComputeDoseRate (vehicle.GetPositionEcl (), null,
                    rates.StarExposure, Universe.GetElapsedSeconds (), doseTerms);
                return (float)(rates.Total + events).Value ();
            }
        }

        /// <summary>
        /// Recomputed on each access, so the three solar wind properties may be sampled at slightly
        /// different simulation times.
        /// </summary>
        private SolarWindReading SolarWind =>
            Radiation.ComputeSolarWindAt (InternalVehicle.GetPositionEcl (), Universe.GetElapsedSeconds ());

        /// <summary>
        /// Local solar wind speed, in meters per second.
        /// </summary>
        [KRPCProperty]
        public float SolarWindSpeed => (float)(SolarWind.Speed * 1e3);

        /// <summary>
        /// Local solar wind dynamic pressure, in pascals.
        /// </summary>
        [KRPCProperty]
        public float SolarWindPressure => (float)SolarWind.Pressure;

        /// <summary>
        /// Local interplanetary magnetic field, northward component, in teslas.
        /// </summary>
        [KRPCProperty]
        public float SolarWindNorthwardField => (float)(SolarWind.NorthwardField * 1e-9);

        /// <summary>
        /// Local solar particle storm proton flux, in particles per square centimeter per
        /// second; zero outside a storm.
        /// </summary>
        [KRPCProperty]
        public float ProtonFlux =>
            (float)SpaceWeatherAlerts.ComputeStormFlux (InternalVehicle.GetPositionEcl (), Universe.GetElapsedSeconds ());

        /// <summary>
        /// The S-scale radiation storm level at the local flux.
        /// </summary>
        [KRPCProperty]
        public int RadiationStormLevel =>
            SpaceWeatherAlerts.GetSLevel (ProtonFlux);

        /// <summary>
        /// Incoming propagating coronal mass ejections.
        /// </summary>
        [KRPCProperty]
        public IList<CoronalMassEjection> IncomingCoronalMassEjections =>
            CoronalMassEjection.Incoming (InternalVehicle.GetPositionEcl ());

        /// <summary>
        /// The current dynamic pressure acting on the vehicle, in Pascals.
        /// </summary>
        [KRPCProperty]
        public float DynamicPressure => (float)InternalVehicle.ComputeDynamicPressure ();

        /// <summary>
        /// The current G force acting on the vehicle, in g.
        /// </summary>
        [KRPCProperty]
        public float GForce => (float)(InternalVehicle.AccelerationBody.Length () / Engines.G0);

        /// <summary>
        /// Altitude above the sea level or topography of the terrain of the body.
        /// </summary>
        [KRPCProperty]
        public double BedrockAltitude => MeanAltitude - Elevation;

        /// <summary>
        /// Height of the terrain above the sea level or topography of the body at the vehicle's position.
        /// </summary>
        [KRPCProperty]
        public double Elevation {
            get {
                var vehicle = InternalVehicle;
                // Without a Celestial parent, elevation is 0, so BedrockAltitude then equals
                // MeanAltitude.
                if (vehicle.Orbit.Parent is not global::KSA.Celestial body)
                    return 0;
                var direction = PositionCcf.NormalizeOrZero ();
                return body.GetTerrainHeightFromDirCcf (direction, true);
            }
        }

        /// <summary>
        /// Portion of the vehicle's volume that is submerged (<c>0.0 ... 1.0</c>).
        /// </summary>
        [KRPCProperty]
        public float SubmergedPortion {
            get {
                var vehicle = InternalVehicle;
                var total = vehicle.Props.TotalVolume;
                // The ratio is capped at 1, and a vehicle with zero total volume reports 0. For
                // example, 3 m³ submerged of 12 m³ gives 0.25.
                return total > 0 ? (float)Math.Min(1, vehicle.PhysicsEnvironment.OceanVolume / total) : 0;
            }
        }

        /// <summary>
        /// The aerodynamic force acting on the vehicle, resolved in the given reference frame.
        /// </summary>
        [KRPCMethod]
        public Tuple<double, double, double> AerodynamicForce (ReferenceFrame referenceFrame) {
            // The loads come in body axes. Body2Cce rotates them before conversion as a direction,
            // so no frame origin offset applies.
            AerodynamicLoads (out var force, out _, out _);
            return referenceFrame.DirectionFromEcl (force.Transform (InternalVehicle.Body2Cce)).ToTuple ();
        }

        /// <summary>
        /// The aerodynamic torque acting on the vehicle, resolved in the given reference frame.
        /// </summary>
        [KRPCMethod]
        public Tuple<double, double, double> AerodynamicTorque (ReferenceFrame referenceFrame) {
            AerodynamicLoads (out _, out var torque, out _);
            return referenceFrame.DirectionFromEcl (torque.Transform (InternalVehicle.Body2Cce)).ToTuple ();
        }

        /// <summary>
        /// Drag force acting on the vehicle, in newtons: the component of the aerodynamic
        /// force along the direction of the airflow.
        /// </summary>
        [KRPCProperty]
        public float Drag {
            get {
                // This is the signed projection on the airflow direction; its sign follows the
                // direction AerodynamicLoads reports.
                AerodynamicLoads (out var force, out _, out var direction);
                return (float)double3.Dot (force, direction);
            }
        }

        /// <summary>
        /// Lift force acting on the vehicle, in newtons: the part of the aerodynamic force
        /// perpendicular to the direction of the airflow.
        /// </summary>
        [KRPCProperty]
        public float Lift {
            get {
                AerodynamicLoads (out var force, out _, out var direction);
                var drag = double3.Dot (force, direction);
                // The drag component is subtracted, leaving the perpendicular part; only its
                // magnitude is returned, so lift is never negative. For example, force (3, 4, 0)
                // along (1, 0, 0) gives drag 3 and lift 4.
                var lift = force - drag * direction;
                return (float)lift.Length ();
            }
        }

        /// <summary>
        /// The aerodynamic loads acting on the vehicle now, in body axes, and the direction in which
        /// the air flows past it. All three are zero outside an atmosphere.
        /// </summary>
        private void AerodynamicLoads (out double3 force, out double3 torque, out double3 direction) {
            var vehicle = InternalVehicle;
            var parent = vehicle.Orbit.Parent;
            var atmosphere = AtmosphereAtVehicle (out var altitude);
            force = torque = direction = double3.Zero;
            if (atmosphere is null)
                return;
            // As in SimulateAerodynamicForceAt, the atmosphere turns with the body.
            var velocityEcl = vehicle.GetVelocityEcl () - parent.GetVelocityEcl ()
                - double3.Cross (parent.GetAngularVelocityCce (), vehicle.GetPositionEcl () - parent.GetPositionEcl ());
            var velocityBody = velocityEcl.Transform (QuaternionEx.Inverse (vehicle.Body2Cce));
            var conditions = atmosphere.ComputeConditionsAtAltitude (altitude);
            AeroLoads.Compute (vehicle, atmosphere, conditions.Density, conditions.Temperature,
                atmosphere.Mixture.ComputeSpeedOfSound (conditions.Temperature), velocityBody, vehicle.BodyRates, out force, out torque);
            direction = -velocityBody.NormalizeOrZero ();
        }

        /// <summary>
        /// Computes the aerodynamic force that would act on the vehicle at the given position
        /// and velocity near the given body, resolved in the given reference frame.
        /// Zero outside the body's atmosphere.
        /// </summary>
        [KRPCMethod]
        public Tuple<double, double, double> SimulateAerodynamicForceAt (Body body, Tuple<double, double, double> position,
            Tuple<double, double, double> velocity, ReferenceFrame referenceFrame) {
            // Both arguments are checked before any frame conversion is attempted.
            if (body is null)
                throw new ArgumentNullException (nameof (body));
            if (referenceFrame is null)
                throw new ArgumentNullException (nameof (referenceFrame));

            var vehicle = InternalVehicle;
            IParentBody parentBody = body.InternalBody;
            var positionEcl = referenceFrame.PositionToEcl (position.ToVector ());
            // Velocity conversion takes the converted position because a moving or rotating frame
            // adds position-dependent velocity.
            var velocityEcl = referenceFrame.VelocityToEcl (positionEcl, velocity.ToVector ());
            var radiusEcl = positionEcl - parentBody.GetPositionEcl ();
            // Airflow is velocity relative to the body minus co-rotation ω × r. An atmosphere
            // turning with the body therefore gives no flow for a vehicle held fixed above the
            // surface.
            var flowEcl = velocityEcl - parentBody.GetVelocityEcl ()
                - double3.Cross (parentBody.GetAngularVelocityCce (), radiusEcl);
            var forceEcl = double3.Zero;
            var atmosphere = parentBody.GetPhysicalAtmosphere ();
            // Altitude can be negative below the mean radius. The raw value decides whether the
            // point is inside the atmosphere, while the clamped value is used for the conditions
            // lookup.
            var altitude = radiusEcl.Length () - parentBody.MeanRadius;

            if (atmosphere is not null && altitude < atmosphere.Height) {
                var conditions = atmosphere.ComputeConditionsAtAltitude (Math.Max (altitude, 0));
                var speedOfSound = atmosphere.Mixture.ComputeSpeedOfSound (conditions.Temperature);
                // Only position and velocity are hypothetical; the vehicle's current attitude and
                // body rates are used.
                var velocityBody = flowEcl.Transform (QuaternionEx.Inverse (vehicle.Body2Cce));
                AeroLoads.Compute (vehicle, atmosphere, conditions.Density, conditions.Temperature, speedOfSound,
                    velocityBody, vehicle.BodyRates, out var forceBody, out _);
                forceEcl = forceBody.Transform (vehicle.Body2Cce);
            }
            return referenceFrame.DirectionFromEcl (forceEcl).ToTuple ();
        }

        /// <summary>
        /// The time until the vehicle impacts the surface of the body on its current trajectory, in seconds, or <c>NaN</c> if it will not impact.
        /// </summary>
        [KRPCProperty]
        public float TimeToImpact {
            get {
                // Only the first flight plan patch is examined; impact on a later patch reports
                // NaN.
                var patch = InternalVehicle.FlightPlan.Patches[0];
                if (patch.EndTransition != PatchTransition.Impact)
                    return Single.NaN;

                return (float)((patch.EndTime - Universe.GetElapsedTime ()).Seconds ());
            }
        }

        private double3 SurfaceVelocityHelm {
            get {
                var vehicle = InternalVehicle;
                // This is the surface velocity expressed in helm axes, which AngleOfAttack and
                // SideslipAngle read as X forward.
                return vehicle.GetSurfaceVelocityCci ().Transform(QuaternionEx.Inverse (vehicle.GetHelm2Cci ()));
            }
        }

        /// <summary>
        /// Angle of attack, $$ \alpha $$, in degrees; undefined, and reported as 0, when the
        /// surface velocity vector is zero.
        /// </summary>
        [KRPCProperty]
        public float AngleOfAttack {
            get {
                var velocity = SurfaceVelocityHelm;
                // An exact zero vector is tested because atan2(0, 0) gives no meaningful angle.
                // For example, velocity (100, 0, 10) gives atan2(10, 100) ≈ 5.71°.
                return (float)(velocity == double3.Zero ? 0 : RadiansToDegrees (Math.Atan2 (velocity.Z, velocity.X)));
            }
        }

        /// <summary>
        /// Angle of side slip, $$ \beta $$, in degrees; undefined, and reported as 0, when the
        /// surface velocity vector is zero.
        /// </summary>
        [KRPCProperty]
        public float SideslipAngle {
            get {
                var velocity = SurfaceVelocityHelm;
                return (float)(velocity == double3.Zero ? 0 : RadiansToDegrees (Math.Atan2 (-velocity.Y, velocity.X)));
            }
        }

        /// <summary>
        /// The normalized unit vector pointing along the surface velocity vector of the vehicle, in the given reference frame.
        /// </summary>
        [KRPCMethod]
        public Tuple<double, double, double> Prograde (ReferenceFrame referenceFrame) =>
            SurfaceDirection (double3.UnitX, referenceFrame);

        /// <summary>
        /// The normalized unit vector pointing normal to the surface velocity vector of the vehicle, in the given reference frame.
        /// </summary>
        [KRPCMethod]
        public Tuple<double, double, double> Normal (ReferenceFrame referenceFrame) =>
            SurfaceDirection (double3.UnitY, referenceFrame);

        /// <summary>
        /// The normalized unit vector pointing radially, relative to the surface velocity vector of the vehicle, in the given reference frame.
        /// </summary>
        [KRPCMethod]
        public Tuple<double, double, double> Radial (ReferenceFrame referenceFrame) =>
            SurfaceDirection (double3.UnitZ, referenceFrame);

        /// <summary>
        /// The axis selects a direction in the velocity-local frame: X prograde, Y normal, Z
        /// radial. That frame cannot be built without surface motion, hence the exception.
        /// </summary>
        private Tuple<double, double, double> SurfaceDirection (double3 axis, ReferenceFrame referenceFrame) {
            var vehicle = InternalVehicle;
            var vlf2Cci = VehicleReferenceFrameEx.GetVlf2Cci (
                vehicle.GetPositionCci (), vehicle.GetSurfaceVelocityCci ())
                ?? throw new InvalidOperationException ("The vehicle is not moving relative to the surface");
            var ecl = axis.Transform (
                doubleQuat.Concatenate (vlf2Cci, vehicle.Orbit.Parent.GetCci2Cce ()));
            return referenceFrame.DirectionFromEcl (ecl).ToTuple ();
        }

        private static double RadiansToDegrees (double radians) => radians * (180 / Math.PI);

        // Average-dose cache and particle tables shared by the dose readouts.
        private static readonly OrbitDoseAverageCache orbitDoseAverages = new();
        /// <summary>
        /// Being static, these are shared by every Flight object and every vehicle.
        /// </summary>
        private static readonly List<DoseTerm> doseTerms = new();
    }
}
