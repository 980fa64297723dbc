/*
 * Exposes a game body to kRPC clients by wrapping an IParentBody and forwarding queries to it,
 * covering physical, atmospheric, ocean, space-weather, orbital and surface data. Each property
 * reads the body's current game data on every call. Two wrappers around the same body compare
 * equal. Missing features (no atmosphere, no ocean, not a star, not a Celestial) yield 0, false,
 * NaN, null or an empty list instead of throwing. Position queries convert the body's ecliptic
 * state into a caller-chosen ReferenceFrame, and the latitude, longitude and altitude queries
 * convert a frame position back into the body-fixed (CCF) frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    [KRPCClass (Service = "KSA")]
    public class Body : Equatable<Body>, IGameObjectState
    {
        /// <summary>
        /// Throws on a null body, so InternalBody is non-null for every instance and later members
        /// dereference it without checks.
        /// </summary>
        internal Body(IParentBody body)
        {
            InternalBody = body ?? throw new ArgumentNullException(nameof(body));
        }

        public IParentBody InternalBody { get; }
        /// <summary>
        /// Equality is reference identity of the wrapped body, so two wrappers are equal only when
        /// they wrap the same object.
        /// </summary>
        public override bool Equals(Body other)
        {
            return other is not null && ReferenceEquals(InternalBody, other.InternalBody);
        }

        public GameObjectState GameObjectState => Vehicles.StateOf(InternalBody);

        public override int GetHashCode() => InternalBody.GetHashCode();

        [KRPCProperty]
        public string Name => InternalBody.Id;

        [KRPCProperty]
        public double Mass => InternalBody.Mass;

        [KRPCProperty]
        public double GravitationalParameter => InternalBody.Mu;

        [KRPCProperty]
        public double Radius => InternalBody.MeanRadius;

        [KRPCProperty]
        public double AtmosphereRadius => InternalBody.GetAtmosphereRadius();

        [KRPCProperty]
        public bool IsStar => InternalBody is Astronomical a && a.IsStar();

        /// <summary>
        /// Fetched again on every access and null when the body has no atmosphere; every
        /// atmospheric member below treats null as "no atmosphere".
        /// </summary>
        PhysicalAtmosphere Atmosphere => InternalBody.GetPhysicalAtmosphere();

        [KRPCProperty]
        public bool HasAtmosphere => Atmosphere is not null;

        /// <summary>
        /// Sea-level values are the model evaluated at altitude 0, so both are 0 when there is no
        /// atmosphere.
        /// </summary>
        [KRPCProperty]
        public float SeaLevelPressure => PressureAt(0.0);

        [KRPCProperty]
        public float SeaLevelDensity => DensityAt(0.0);

        [KRPCProperty]
        public float ScaleHeight
        {
            get
            {
                if (Atmosphere is null)
                    return 0.0f;
                // Derived as p0 / (rho0 * g), e.g. 101325 Pa / (1.225 kg/m3 * 9.81 m/s2) gives
                // about 8432 m.
                return SeaLevelPressure / (SeaLevelDensity * SurfaceGravity);
            }
        }

        [KRPCMethod]
        public float PressureAt(double altitude)
        {
            // Unlike TemperatureAt and SpeedOfSoundAt, pressure and density are not cut off at the
            // atmosphere's height; they return 0 only when the body has no atmosphere.
            return (float)(Atmosphere?.ComputePressureAtAltitude(altitude) ?? 0.0);
        }

        [KRPCMethod]
        public float DensityAt(double altitude)
        {
            return (float)(Atmosphere?.ComputeDensityAtAltitude(altitude) ?? 0.0);
        }

        [KRPCMethod]
        public float TemperatureAt(double altitude)
        {
            // Goes through AtmosphereAt, so the result is 0 at or above the atmosphere's height as
            // well as when there is none.
            PhysicalAtmosphere atmosphere = AtmosphereAt(altitude);
            return atmosphere is null ? 0.0f : (float)atmosphere.ComputeTemperatureAtAltitude(altitude);
        }

        [KRPCMethod]
        public float SpeedOfSoundAt(double altitude)
        {
            PhysicalAtmosphere atmosphere = AtmosphereAt(altitude);
            if (atmosphere is null)
                return 0.0f;
            // The speed of sound comes from the gas mixture, evaluated at the temperature the
            // model gives for this altitude.
            return (float)atmosphere.Mixture.ComputeSpeedOfSound(atmosphere.ComputeTemperatureAtAltitude(altitude));
        }

        /// <summary>
        /// Returns the atmosphere only strictly below its Height, e.g. with Height 70000, altitude
        /// 69999 gives the atmosphere and 70000 gives null.
        /// </summary>
        PhysicalAtmosphere AtmosphereAt(double altitude)
        {
            PhysicalAtmosphere atmosphere = Atmosphere;
            return atmosphere is not null && altitude < atmosphere.Height ? atmosphere : null;
        }

        [KRPCProperty]
        public float AtmosphereOxygenFraction => (float)(Atmosphere?.OxygenVolumeFraction ?? 0.0);

        [KRPCProperty]
        public float AtmosphereMolarMass => (float)(Atmosphere?.Mixture.MolarMass ?? 0.0);

        [KRPCProperty]
        public bool HasOcean => InternalBody.GetOceanReference() is not null;

        /// <summary>
        /// Density in kg/m3 from the ocean reference, or 0 when the body has no ocean.
        /// </summary>
        [KRPCProperty]
        public float OceanDensity => (float)(InternalBody.GetOceanReference()?.Density.KgPerM3 ?? 0.0);

        /// <summary>
        /// A storm is sampled only for a Celestial whose template has a magnetosphere with a null
        /// CorotatingFlowPressure; every other body gets null. The storm is read at the current
        /// universe time.
        /// </summary>
        Storm? GeomagneticStorm
        {
            get
            {
                if (InternalBody is not Celestial celestial ||
                    celestial.BodyTemplate?.MagnetosphereReference is not { } magnetosphere ||
                    magnetosphere.CorotatingFlowPressure is not null)
                    return null;
                return StormState.Get(celestial, Universe.GetElapsedSeconds());
            }
        }

        [KRPCProperty]
        public int GeomagneticStormLevel
        {
            get
            {
                Storm? storm = GeomagneticStorm;
                // The G level is derived from the ring current, and 0 is returned when there is no
                // storm.
                return storm is { } value ? SpaceWeatherAlerts.GetGLevel(value.RingCurrent) : 0;
            }
        }

        [KRPCProperty]
        public float DstIndex
        {
            get
            {
                Storm? storm = GeomagneticStorm;
                // The ring current is scaled by 1e-9, so a value of 5e10 reports 50.
                return storm is { } value ? (float)(value.RingCurrent * 1e-9) : 0.0f;
            }
        }

        /// <summary>
        /// Only a StellarBody has space weather; for any other body this is null, and the solar
        /// members below fall back to 0, false or NaN.
        /// </summary>
        SpaceWeather SpaceWeather => (InternalBody as StellarBody)?.BodyTemplate.SpaceWeather;

        /// <summary>
        /// Static scratch list shared by every Body instance and reused by ActiveRegionCount to
        /// avoid allocating on each call.
        /// </summary>
        static readonly List<ActiveRegion> activeRegions = new List<ActiveRegion>();

        [KRPCProperty]
        public float SolarActivity => (float)(SpaceWeather?.GetActivity(Universe.GetElapsedSeconds()) ?? 0.0);

        [KRPCProperty]
        public bool SolarActivityRising
        {
            get
            {
                ActivityCycle cycle = SpaceWeather?.Cycle;
                if (cycle is null)
                    return false;
                // Only the out flag is used here; the returned time is read by
                // TimeToSolarActivityTurn.
                cycle.GetTimeToTurn(Universe.GetElapsedSeconds(), out bool rising);
                return rising;
            }
        }

        [KRPCProperty]
        public float TimeToSolarActivityTurn
        {
            get
            {
                ActivityCycle cycle = SpaceWeather?.Cycle;
                if (cycle is null)
                    return float.NaN;
                // Returns NaN rather than 0 when there is no activity cycle, so a missing cycle is
                // distinguishable from a turn happening now.
                return (float)cycle.GetTimeToTurn(Universe.GetElapsedSeconds(), out _);
            }
        }

        [KRPCProperty]
        public float CoronalMassEjectionsPerDay => (float)(SpaceWeather?.GetCmesPerDay(Universe.GetElapsedSeconds()) ?? 0.0);

        [KRPCProperty]
        public int ActiveRegionCount
        {
            get
            {
                SpaceWeather weather = SpaceWeather;
                if (weather is null)
                    return 0;
                // Cleared first so that regions left from an earlier call, on any body, are not
                // counted.
                activeRegions.Clear();
                EruptionHistory.GetRegions(weather, Universe.GetElapsedSeconds(), activeRegions);
                return activeRegions.Count;
            }
        }

        [KRPCProperty]
        public IList<CoronalMassEjection> RecentCoronalMassEjections
        {
            get
            {
                // Non-stellar bodies get an empty list, never null.
                if (InternalBody is not StellarBody body)
                    return new List<CoronalMassEjection>();
                return CoronalMassEjection.Recent(body);
            }
        }

        /// <summary>
        /// g = mu / r^2 at the mean radius, e.g. mu 3.986e14 and r 6.371e6 give about 9.82 m/s2.
        /// </summary>
        [KRPCProperty]
        public float SurfaceGravity => (float)(InternalBody.Mu / (InternalBody.MeanRadius * InternalBody.MeanRadius));

        [KRPCProperty]
        public float RotationalSpeed => (float)InternalBody.GetAngularVelocity();

        [KRPCProperty]
        public float RotationalPeriod
        {
            get
            {
                // Period = 2*pi / |omega|, e.g. 7.292e-5 rad/s gives about 86,165 s. The sign is
                // dropped so that retrograde spin still gives a positive period, and zero spin
                // gives positive infinity.
                double angularVelocity = Math.Abs(InternalBody.GetAngularVelocity());
                return (float)(angularVelocity > 0.0 ? (2.0 * Math.PI) / angularVelocity : double.PositiveInfinity);
            }
        }

        [KRPCProperty]
        public double SphereOfInfluence => InternalBody.SphereOfInfluence;

        [KRPCProperty(Nullable = true)]
        public Body Parent
        {
            get
            {
                // The parent comes from the orbit when the body is an IOrbiter with an orbit;
                // otherwise the result is null. Each call returns a new wrapper, which still
                // equals earlier ones.
                IParentBody parent = (InternalBody as IOrbiter)?.Orbit?.Parent;
                return parent is null ? null : new Body(parent);
            }
        }

        [KRPCProperty(Nullable = true)]
        public Orbit Orbit
        {
            get
            {
                global::KSA.Orbit orbit = (InternalBody as IOrbiter)?.Orbit;
                return orbit is null ? null : new Orbit(orbit);
            }
        }

        [KRPCProperty]
        public IList<Body> Satellites
        {
            get
            {
                // Children that are not IParentBody are skipped.
                return InternalBody.Children
                    .OfType<IParentBody>()
                    .Select(body => new Body(body))
                    .ToList();
            }
        }

        [KRPCProperty]
        public IList<string> LaunchSites
        {
            get
            {
                if (InternalBody is not Celestial celestial)
                    return new List<string>();
                // Only landmark locations flagged as launch pads are included, reported by their
                // keys.
                return celestial.BodyTemplate.Locations
                    .OfType<LandmarkReference>()
                    .Where(landmark => landmark.IsLaunchPad)
                    .Select(landmark => landmark.Key)
                    .ToList();
            }
        }

        /// <summary>
        /// The Body kind rotates with the body and the BodyNonRotating kind does not. Both are
        /// built fresh on each call.
        /// </summary>
        [KRPCProperty]
        public ReferenceFrame ReferenceFrame => new ReferenceFrame(ReferenceFrame.Kind.Body, InternalBody);

        [KRPCProperty]
        public ReferenceFrame NonRotatingReferenceFrame => new ReferenceFrame(ReferenceFrame.Kind.BodyNonRotating, InternalBody);

        [KRPCMethod]
        public Tuple<double, double, double> Position (ReferenceFrame referenceFrame)
        {
            return referenceFrame.PositionFromEcl(InternalBody.GetPositionEcl()).ToTuple();
        }

        [KRPCMethod]
        public Tuple<double, double, double> Velocity (ReferenceFrame referenceFrame)
        {
            // Velocity conversion needs the position as well, because the frame's own motion at
            // that point affects the result.
            return referenceFrame.VelocityFromEcl(InternalBody.GetPositionEcl(), InternalBody.GetVelocityEcl()).ToTuple();
        }

        [KRPCMethod]
        public Tuple<double, double, double, double> Rotation (ReferenceFrame referenceFrame)
        {
            return referenceFrame.RotationFromEcl(InternalBody.GetCcf2Cce()).ToTuple();
        }

        [KRPCMethod]
        public Tuple<double, double, double> AngularVelocity (ReferenceFrame referenceFrame)
        {
            return referenceFrame.AngularVelocityFromEcl(InternalBody.GetAngularVelocityCce()).ToTuple();
        }

        [KRPCMethod]
        public double SurfaceHeight (double latitude, double longitude)
        {
            // Surface height is the higher of bedrock and ocean level, e.g. bedrock -120 with
            // ocean level 0 gives 0. With no ocean the fallback is negative infinity, so bedrock
            // wins. For a non-Celestial body the result is bedrock, which is 0.
            double bedrock = BedrockHeight(latitude, longitude);

            return InternalBody is not Celestial celestial ? bedrock : Math.Max(bedrock, celestial.BodyTemplate.OceanReference?.Level ?? double.NegativeInfinity);
        }

        [KRPCMethod]
        public double BedrockHeight (double latitude, double longitude)
        {
            // A non-Celestial body has no terrain here and reports 0.
            return InternalBody is not Celestial celestial ? 0.0 : celestial.GetTerrainHeightFromDirCcf(celestial.GetDirCcfFromLatLon(latitude, longitude), true);
        }

        [KRPCProperty]
        public IList<string> Biomes
        {
            get
            {
                BiomesReference biomes = (InternalBody as Celestial)?.BodyTemplate.BiomesReference;
                return biomes is null ? new List<string>() : biomes.Biomes.Select(biome => biome.Key).ToList();
            }
        }

        [KRPCMethod (Nullable = true)]
        public string BiomeAt(double latitude, double longitude)
        {
            // Non-Celestial bodies have no biomes and return null.
            return InternalBody is not Celestial celestial ? null : BiomeAt(celestial, celestial.GetDirCcfFromLatLon(latitude, longitude));
        }

        internal static string BiomeAt(Celestial celestial, double3 directionCcf)
        {
            BiomesReference biomes = celestial.BodyTemplate.BiomesReference;
            if (biomes is null)
                return null;

            // Up to four biome ids are sampled per point, each paired with a control weight in the
            // matching channel.
            int4 ids = celestial.SampleBiomeIdMap(directionCcf);
            float4 controls = celestial.SampleBiomeControlMap(directionCcf);

            // The id with the largest control weight is picked. Because the comparisons are
            // strict, ties keep the earlier channel in R, G, B, A order. For example, controls
            // (0.2, 0.5, 0.5, 0.1) select ids.G. The alias lookup may still return null.
            int id = ids.R;
            float control = controls.R;
            if (controls.G > control)
            {
                id = ids.G;
                control = controls.G;
            }
            if (controls.B > control)
            {
                id = ids.B;
                control = controls.B;
            }
            if (controls.A > control)
                id = ids.A;

            return biomes.TryGetBiomeAlias(id);
        }

        /// <summary>
        /// Converts a position in the given frame into the body-fixed frame. The position is moved
        /// to ecliptic coordinates, the body's position is subtracted, and the result is rotated by
        /// the inverse of the CCF-to-CCE rotation.
        /// </summary>
        double3 PositionCcf (Tuple<double, double, double> position, ReferenceFrame referenceFrame)
        {
            double3 relative = referenceFrame.PositionToEcl(position.ToVector()) - InternalBody.GetPositionEcl();
            doubleQuat q = QuaternionEx.Inverse(InternalBody.GetCcf2Cce());
            return relative.Transform(q);
        }

        [KRPCMethod]
        public double LatitudeAtPosition (Tuple<double, double, double> position, ReferenceFrame referenceFrame)
        {

            return Celestial.GetLatitudeFromCcf(PositionCcf(position, referenceFrame));
        }

        [KRPCMethod]
        public double LongitudeAtPosition (Tuple<double, double, double> position, ReferenceFrame referenceFrame)
        {
            return Celestial.GetLongitudeFromCcf(PositionCcf(position, referenceFrame));
        }

        [KRPCMethod]
        public double AltitudeAtPosition (Tuple<double, double, double> position, ReferenceFrame referenceFrame)
        {
            // Altitude is measured above the mean radius, not the terrain, e.g. a distance of
            // 6,471 km from a body of mean radius 6,371 km gives 100 km.
            return PositionCcf(position, referenceFrame).Length() - InternalBody.MeanRadius;
        }

        [KRPCMethod]
        public Tuple<double, double, double> SurfacePosition (double latitude, double longitude, ReferenceFrame referenceFrame)
        {
            // Latitude and longitude are taken in degrees and converted to radians. The unit
            // vector's Z axis points toward latitude +90.
            double lat = latitude * (Math.PI / 180.0);
            double lon = longitude * (Math.PI / 180.0);
            double3 unit = new double3(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat));
            // The point is placed at the mean radius and ignores terrain height, so
            // AltitudeAtPosition on the result gives about 0.
            double3 ccf = unit * InternalBody.MeanRadius;
            // Reverses PositionCcf: the CCF point is rotated into CCE and offset by the body's
            // ecliptic position.
            double3 ecl = InternalBody.GetPositionEcl() + ccf.Transform(InternalBody.GetCcf2Cce());
            return referenceFrame.PositionFromEcl(ecl).ToTuple();
        }
    }
}
