// Stands in for the game's astronomical bodies: the star, planets and moons, their spin, their
// atmosphere and ocean, the star system that holds them, and the rotation helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// Anything in a star system, found in <see cref="CelestialSystem.All"/> by its id.
    /// </summary>
    public abstract class Astronomical
    {
        public string Id { get; internal set; }
        public CelestialSystem System { get; internal set; }
        public virtual bool IsStar () => false;
    }

    public interface IFollowable
    {
        double MeanRadius { get; }
    }

    public interface IOrbiter
    {
        Orbit Orbit { get; }
    }

    public interface IParentBody : IFollowable
    {
        string Id { get; }
        double Mass { get; }
        double Mu { get; }
        double SphereOfInfluence { get; }
        IEnumerable<Astronomical> Children { get; }
        double GetAtmosphereRadius ();
        PhysicalAtmosphere GetPhysicalAtmosphere ();
        OceanReference GetOceanReference ();
        double GetAngularVelocity ();
        double3 GetPositionEcl ();
        double3 GetVelocityEcl ();
        doubleQuat GetCcf2Cce ();
        double3 GetAngularVelocityCce ();
        doubleQuat GetCci2Cce ();
        doubleQuat GetCci2Ccf ();
    }

    /// <summary>
    /// A body that others orbit. Positions are in the ecliptic frame (ECL, origin at the system's
    /// root); CCI axes are the body's equatorial inertial axes, CCE its centre with ecliptic axes,
    /// CCF its spinning (body-fixed) axes.
    /// </summary>
    public abstract class AstronomicalBody : Astronomical, IParentBody
    {
        public double Mass { get; set; }
        public double MeanRadius { get; set; }
        public double Mu => Orbit.G * Mass;

        /// <summary>
        /// Spin rate in rad/s about the CCI z axis; positive is prograde.
        /// </summary>
        public double AngularVelocity { get; set; }

        /// <summary>
        /// Spin angle at time 0, in radians.
        /// </summary>
        public double RotationAtEpoch { get; set; }

        /// <summary>
        /// Rotation from equatorial (CCI) to ecliptic (CCE) axes: the axial tilt.
        /// </summary>
        public doubleQuat Cci2Cce { get; set; } = doubleQuat.Identity;

        public PhysicalAtmosphere Atmosphere { get; set; }
        public OceanReference Ocean { get; set; }

        /// <summary>
        /// The orbit around the parent; null for the root of the system.
        /// </summary>
        public Orbit Orbit { get; set; }

        public double SphereOfInfluence => Orbit == null ? double.PositiveInfinity :
            Orbit.SemiMajorAxis * Math.Pow (Mass / Orbit.Parent.Mass, 0.4);

        public IEnumerable<Astronomical> Children =>
            System.All.Where (x => x is AstronomicalBody body ? body.Orbit?.Parent == this : x is Vehicle vehicle && vehicle.Parent == this);

        public double GetAtmosphereRadius () => MeanRadius + (Atmosphere?.Height ?? 0);
        public PhysicalAtmosphere GetPhysicalAtmosphere () => Atmosphere;
        public OceanReference GetOceanReference () => Ocean;
        public double GetAngularVelocity () => AngularVelocity;

        public double3 GetPositionEcl () => Orbit == null ? double3.Zero :
            Orbit.Parent.GetPositionEcl () + Orbit.StateVectors.PositionCci.Transform (Orbit.Parent.GetCci2Cce ());

        public double3 GetVelocityEcl () => Orbit == null ? double3.Zero :
            Orbit.Parent.GetVelocityEcl () + Orbit.StateVectors.VelocityCci.Transform (Orbit.Parent.GetCci2Cce ());

        public doubleQuat GetCci2Cce () => Cci2Cce;

        public doubleQuat GetCci2Ccf () =>
            doubleQuat.CreateFromAxisAngle (double3.UnitZ, -(RotationAtEpoch + AngularVelocity * Universe.GetElapsedSeconds ()));

        public doubleQuat GetCcf2Cce () => doubleQuat.Concatenate (GetCci2Ccf ().Inverse (), Cci2Cce);

        public double3 GetAngularVelocityCce () => new double3 (0, 0, AngularVelocity).Transform (Cci2Cce);
    }

    /// <summary>
    /// A planet or moon.
    /// </summary>
    public class Celestial : AstronomicalBody, IOrbiter
    {
        public CelestialTemplate BodyTemplate { get; set; }

        /// <summary>
        /// Height of the tallest terrain above the mean radius, in m; terrain varies with
        /// latitude and longitude between ± this.
        /// </summary>
        public double TerrainAmplitude { get; set; }

        public static double GetLatitudeFromCcf (double3 ccf) =>
            Math.Asin (Math.Clamp (ccf.Z / ccf.Length (), -1, 1)) * (180 / Math.PI);

        public static double GetLongitudeFromCcf (double3 ccf) => Math.Atan2 (ccf.Y, ccf.X) * (180 / Math.PI);

        /// <summary>
        /// The unit direction in body-fixed axes of a latitude and longitude in degrees.
        /// </summary>
        public double3 GetDirCcfFromLatLon (double latitude, double longitude)
        {
            double lat = latitude * (Math.PI / 180), lon = longitude * (Math.PI / 180);
            return new double3 (Math.Cos (lat) * Math.Cos (lon), Math.Cos (lat) * Math.Sin (lon), Math.Sin (lat));
        }

        /// <summary>
        /// Terrain height above the mean radius in a body-fixed direction; the bedrock (ocean floor
        /// included) when bedrock is set, else no lower than the ocean surface.
        /// </summary>
        public double GetTerrainHeightFromDirCcf (double3 directionCcf, bool bedrock)
        {
            var d = directionCcf.NormalizeOrZero ();
            double lat = Math.Asin (Math.Clamp (d.Z, -1, 1)), lon = Math.Atan2 (d.Y, d.X);
            double height = TerrainAmplitude * Math.Sin (2 * lat + 0.5) * Math.Cos (3 * lon);
            if (!bedrock && Ocean != null)
                height = Math.Max (height, Ocean.Level);
            return height;
        }

        /// <summary>
        /// Biome ids in the four channels: ocean, lowlands, highlands, poles.
        /// </summary>
        public int4 SampleBiomeIdMap (double3 directionCcf) => new (0, 1, 2, 3);

        /// <summary>
        /// Weights of the four biomes at a direction: under the ocean level it is ocean, above it
        /// lowlands give way to highlands with height, and latitudes beyond 70° are poles.
        /// </summary>
        public float4 SampleBiomeControlMap (double3 directionCcf)
        {
            var d = directionCcf.NormalizeOrZero ();
            double height = GetTerrainHeightFromDirCcf (d, true);
            if (Math.Abs (Math.Asin (Math.Clamp (d.Z, -1, 1))) > 70 * Math.PI / 180)
                return new float4 (0, 0, 0, 1);
            if (Ocean != null && height < Ocean.Level)
                return new float4 (1, 0, 0, 0);
            float high = TerrainAmplitude > 0 ? (float)Math.Clamp (height / TerrainAmplitude, 0, 1) : 0;
            return new float4 (0, 1 - high, high, 0);
        }
    }

    /// <summary>
    /// A star.
    /// </summary>
    public class StellarBody : AstronomicalBody
    {
        public StellarTemplate BodyTemplate { get; set; }
        public override bool IsStar () => true;
    }

    /// <summary>
    /// The common centre of mass of bodies orbiting each other.
    /// </summary>
    public class Barycenter : AstronomicalBody
    {
    }

    /// <summary>
    /// The template of a planet or moon: its magnetosphere, named locations, ocean and biomes.
    /// </summary>
    public class CelestialTemplate
    {
        public MagnetosphereReference MagnetosphereReference { get; set; }
        public List<object> Locations { get; } = new ();
        public OceanReference OceanReference { get; set; }
        public BiomesReference BiomesReference { get; set; }
    }

    public class StellarTemplate
    {
        public SpaceWeather SpaceWeather { get; set; }
    }

    /// <summary>
    /// A magnetosphere; a body whose plasma co-rotates with it has a co-rotating flow pressure.
    /// </summary>
    public class MagnetosphereReference
    {
        public double? CorotatingFlowPressure { get; set; }
    }

    public class OceanReference
    {
        public OceanDensity Density { get; set; }

        /// <summary>
        /// Height of the ocean surface above the mean radius, in m.
        /// </summary>
        public double Level { get; set; }
    }

    public readonly struct OceanDensity
    {
        public OceanDensity (double kgPerM3)
        {
            KgPerM3 = kgPerM3;
        }

        public double KgPerM3 { get; }
    }

    /// <summary>
    /// An isothermal-layer atmosphere: temperature falls with a lapse rate down to a floor,
    /// pressure falls exponentially with a scale height, and ends at a height.
    /// </summary>
    public class PhysicalAtmosphere
    {
        public const double GasConstant = 8.314462618;

        public double Height { get; set; }
        public double SurfacePressure { get; set; }
        public double ScaleHeight { get; set; }
        public double SurfaceTemperature { get; set; }
        public double LapseRate { get; set; }
        public double MinimumTemperature { get; set; }
        public double OxygenVolumeFraction { get; set; }
        public AtmosphereMixture Mixture { get; set; }

        public double ComputePressureAtAltitude (double altitude) =>
            altitude >= Height ? 0 : SurfacePressure * Math.Exp (-Math.Max (altitude, 0) / ScaleHeight);

        public double ComputeTemperatureAtAltitude (double altitude) =>
            Math.Max (MinimumTemperature, SurfaceTemperature - LapseRate * Math.Max (altitude, 0));

        public double ComputeDensityAtAltitude (double altitude) =>
            ComputePressureAtAltitude (altitude) * Mixture.MolarMass / (GasConstant * ComputeTemperatureAtAltitude (altitude));

        public AtmosphereConditions ComputeConditionsAtAltitude (double altitude) =>
            new (ComputeTemperatureAtAltitude (altitude), ComputeDensityAtAltitude (altitude));
    }

    public readonly struct AtmosphereConditions
    {
        public AtmosphereConditions (double temperature, double density)
        {
            Temperature = temperature;
            Density = density;
        }

        public double Temperature { get; }
        public double Density { get; }
    }

    /// <summary>
    /// The gas mixture of an atmosphere: molar mass in kg/mol and ratio of specific heats.
    /// </summary>
    public class AtmosphereMixture
    {
        public double MolarMass { get; set; }
        public double HeatCapacityRatio { get; set; }

        public double ComputeSpeedOfSound (double temperature) =>
            Math.Sqrt (HeatCapacityRatio * PhysicalAtmosphere.GasConstant * temperature / MolarMass);
    }

    /// <summary>
    /// Objects kept in order and found by their id.
    /// </summary>
    public class LookupCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new ();
        readonly Func<T, string> keyOf;

        public LookupCollection (Func<T, string> keyOf)
        {
            this.keyOf = keyOf;
        }

        public void Add (T item) => items.Add (item);
        public bool Remove (T item) => items.Remove (item);

        public bool TryGet (string key, out T item)
        {
            foreach (var x in items) {
                if (keyOf (x) == key) {
                    item = x;
                    return true;
                }
            }
            item = default;
            return false;
        }

        public ReadOnlySpan<T> AsSpan () => items.ToArray ();
        public IEnumerator<T> GetEnumerator () => items.GetEnumerator ();
        IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
    }

    /// <summary>
    /// A star system: its bodies, vehicles and EVA kittens, and its home body.
    /// </summary>
    public class CelestialSystem
    {
        public LookupCollection<Astronomical> All { get; } = new (x => x.Id);
        public Celestial HomeBody { get; set; }

        public void Add (Astronomical item)
        {
            item.System = this;
            All.Add (item);
        }

        public void Remove (Astronomical item) => All.Remove (item);

        /// <summary>
        /// Gives a vehicle a new id, unless it is empty or taken.
        /// </summary>
        public bool Rename (Vehicle vehicle, string id)
        {
            if (string.IsNullOrWhiteSpace (id) || All.TryGet (id, out _))
                return false;
            vehicle.Id = id;
            return true;
        }
    }

    public static class Double3Ex
    {
        /// <summary>
        /// The vector rotated by the quaternion.
        /// </summary>
        public static double3 Transform (this double3 v, doubleQuat q)
        {
            var p = q * new doubleQuat (v.X, v.Y, v.Z, 0) * q.Inverse ();
            return new double3 (p.X, p.Y, p.Z);
        }
    }

    public static class QuaternionEx
    {
        public static doubleQuat Inverse (this doubleQuat q)
        {
            double n = doubleQuat.Dot (q, q);
            return new doubleQuat (-q.X / n, -q.Y / n, -q.Z / n, q.W / n);
        }

        /// <summary>
        /// Roll (about x), pitch (about y) and yaw (about z) in X, Y, Z, for the rotation yaw then
        /// pitch then roll in the rotating axes.
        /// </summary>
        public static double3 ToRollPitchYawRadians (this doubleQuat q)
        {
            double roll = Math.Atan2 (2 * (q.W * q.X + q.Y * q.Z), 1 - 2 * (q.X * q.X + q.Y * q.Y));
            double pitch = Math.Asin (Math.Clamp (2 * (q.W * q.Y - q.Z * q.X), -1, 1));
            double yaw = Math.Atan2 (2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z));
            return new double3 (roll, pitch, yaw);
        }
    }
}
