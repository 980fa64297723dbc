// Stands in for the game's radiation model: galactic cosmic rays (shadowed by bodies, lowered by
// magnetospheres and by the star's activity), trapped-particle belts, particle events from
// eruptions, averages over an orbit, the solar wind, and the shielding of parts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// How much of a star a place sees.
    /// </summary>
    public readonly struct StarExposure
    {
        internal StarExposure (double factor)
        {
            Factor = factor;
        }

        /// <summary>
        /// 1 in the star's light, 0 in a body's shadow.
        /// </summary>
        public double Factor { get; }
    }

    /// <summary>
    /// The fraction of each kind of radiation that gets through a part's shielding.
    /// </summary>
    public struct ShieldTransmission
    {
        /// <summary>
        /// Of the star's particle events.
        /// </summary>
        public double Star { get; internal set; }

        public double Galactic { get; internal set; }

        public double Belts { get; internal set; }
    }

    /// <summary>
    /// Dose rates at a place, in Gy/s.
    /// </summary>
    public readonly struct DoseRates
    {
        internal DoseRates (double galactic, double belts, StarExposure starExposure)
        {
            Galactic = galactic;
            Belts = belts;
            StarExposure = starExposure;
        }

        internal double Galactic { get; }

        internal double Belts { get; }

        public StarExposure StarExposure { get; }

        public UnitValue Total => new (Galactic + Belts);

        /// <summary>
        /// The dose rate behind a shield.
        /// </summary>
        public UnitValue Through (ref ShieldTransmission transmission) =>
            new (Galactic * transmission.Galactic + Belts * transmission.Belts);
    }

    /// <summary>
    /// The dose rate of one particle event.
    /// </summary>
    public readonly struct DoseTerm
    {
        internal DoseTerm (double seconds, double rate)
        {
            Seconds = seconds;
            Rate = rate;
        }

        /// <summary>
        /// When the eruption left the star.
        /// </summary>
        public double Seconds { get; }

        /// <summary>
        /// In Gy/s.
        /// </summary>
        public double Rate { get; }
    }

    public enum OrbitDoseStatus
    {
        Complete,
        AverageEstimate,
        NotBound
    }

    /// <summary>
    /// Dose rates averaged over an orbit.
    /// </summary>
    public readonly struct OrbitDose
    {
        internal OrbitDose (OrbitDoseStatus status, DoseRates rates)
        {
            Status = status;
            Rates = rates;
        }

        public OrbitDoseStatus Status { get; }

        public DoseRates Rates { get; }
    }

    /// <summary>
    /// Averages already worked out, per orbit.
    /// </summary>
    public class OrbitDoseAverageCache
    {
        internal ConditionalWeakTable<Orbit, object> Averages { get; } = new ();
    }

    /// <summary>
    /// The solar wind at a place.
    /// </summary>
    public readonly struct SolarWindReading
    {
        internal SolarWindReading (double speed, double pressure, double northwardField)
        {
            Speed = speed;
            Pressure = pressure;
            NorthwardField = northwardField;
        }

        /// <summary>
        /// In km/s.
        /// </summary>
        public double Speed { get; }

        /// <summary>
        /// Dynamic pressure, in Pa.
        /// </summary>
        public double Pressure { get; }

        /// <summary>
        /// Northward component of the field, in nT.
        /// </summary>
        public double NorthwardField { get; }
    }

    /// <summary>
    /// The radiation environment.
    /// </summary>
    public static class Radiation
    {
        /// <summary>
        /// Galactic cosmic ray dose rate in deep space at solar minimum, in Gy/s.
        /// </summary>
        const double GalacticRate = 2e-8;

        /// <summary>
        /// Peak dose rate in a magnetosphere's trapped-particle belt, in Gy/s.
        /// </summary>
        const double BeltRate = 3e-6;

        const double AstronomicalUnit = 1.496e11;
        const double ProtonMass = 1.67262192e-27;
        const int Samples = 24;

        internal static StellarBody NearestStar (double3 positionEcl) =>
            Universe.Stars.OrderBy (star => (star.GetPositionEcl () - positionEcl).LengthSquared ()).FirstOrDefault ();

        internal static bool HasMagnetosphere (IParentBody body) =>
            body is Celestial { BodyTemplate.MagnetosphereReference: not null };

        /// <summary>
        /// Whether a body stands between a position and a point it looks at.
        /// </summary>
        internal static bool IsOccluded (double3 positionEcl, double3 targetEcl, IParentBody body)
        {
            if (body == null || body.IsStarBody ())
                return false;
            var line = targetEcl - positionEcl;
            double length = line.Length ();
            var toBody = body.GetPositionEcl () - positionEcl;
            double along = double3.Dot (toBody, line / length);
            if (along <= 0 || along >= length)
                return false;
            return (toBody - line / length * along).Length () < body.MeanRadius;
        }

        static bool IsStarBody (this IParentBody body) => body is Astronomical astronomical && astronomical.IsStar ();

        /// <summary>
        /// Dose rates at a position around a body (CCI, and the same position in ECL), at a time
        /// (now when NaN).
        /// </summary>
        public static DoseRates ComputeDoseRates (IParentBody parent, double3 positionCci, double3 positionEcl, double seconds)
        {
            if (double.IsNaN (seconds))
                seconds = Universe.GetElapsedSeconds ();
            var star = NearestStar (positionEcl);
            double activity = star?.BodyTemplate?.SpaceWeather?.GetActivity (seconds) ?? 0;
            double galactic = GalacticRate * (1 - 0.3 * activity);
            double belts = 0;
            if (parent != null && !parent.IsStarBody ()) {
                double ratio = Math.Max (1, positionCci.Length () / parent.MeanRadius);
                galactic *= 1 - (1 - Math.Sqrt (1 - 1 / (ratio * ratio))) / 2;
                if (HasMagnetosphere (parent)) {
                    galactic *= 1 - 0.7 * Math.Exp (-(ratio - 1) / 3);
                    belts = BeltRate * Math.Exp (-Math.Pow ((ratio - 2.5) / 0.8, 2));
                }
            }
            bool lit = star != null && !IsOccluded (positionEcl, star.GetPositionEcl (), parent);
            return new DoseRates (galactic, belts, new StarExposure (lit ? 1 : 0));
        }

        static DoseRates Average (Orbit orbit, double3 parentPositionEcl, double seconds)
        {
            double galactic = 0, belts = 0, exposure = 0;
            var rotation = orbit.Parent.GetCci2Cce ();
            for (int i = 0; i < Samples; i++) {
                var position = orbit.GetStateVectorsAt (new UniverseTime (seconds + orbit.Period * i / Samples)).PositionCci;
                var rates = ComputeDoseRates (orbit.Parent, position, parentPositionEcl + position.Transform (rotation), seconds);
                galactic += rates.Galactic / Samples;
                belts += rates.Belts / Samples;
                exposure += rates.StarExposure.Factor / Samples;
            }
            return new DoseRates (galactic, belts, new StarExposure (exposure));
        }

        static OrbitDose Averaged (Orbit orbit, double3 parentPositionEcl, OrbitDoseAverageCache cache, double seconds, OrbitDoseStatus status)
        {
            if (!(orbit.Eccentricity < 1))
                return new OrbitDose (OrbitDoseStatus.NotBound, default);
            if (double.IsNaN (seconds))
                seconds = Universe.GetElapsedSeconds ();
            if (!cache.Averages.TryGetValue (orbit, out var rates)) {
                rates = Average (orbit, parentPositionEcl, seconds);
                cache.Averages.AddOrUpdate (orbit, rates);
            }
            return new OrbitDose (status, (DoseRates)rates);
        }

        /// <summary>
        /// An estimate of the dose rates averaged over an orbit, sampled around it.
        /// </summary>
        public static OrbitDose ComputeOrbitDoseRates (Orbit orbit, double3 parentPositionEcl, OrbitDoseAverageCache cache, double seconds) =>
            Averaged (orbit, parentPositionEcl, cache, seconds, OrbitDoseStatus.AverageEstimate);

        /// <summary>
        /// The dose rates averaged over a whole revolution of a vehicle's orbit.
        /// </summary>
        public static OrbitDose ComputeOrbitDoseRates (Vehicle vehicle, OrbitDoseAverageCache cache, double seconds) =>
            Averaged (vehicle.Orbit, vehicle.Parent.GetPositionEcl (), cache, seconds, OrbitDoseStatus.Complete);

        /// <summary>
        /// The solar wind of the nearest star: quicker at high activity and behind eruption
        /// shocks, thinning with the square of the distance; its northward field turns with the
        /// star's rotation.
        /// </summary>
        public static SolarWindReading ComputeSolarWindAt (double3 positionEcl, double seconds)
        {
            var star = NearestStar (positionEcl);
            var weather = star?.BodyTemplate?.SpaceWeather;
            if (weather == null)
                return default;
            double distance = Math.Max ((positionEcl - star.GetPositionEcl ()).Length (), 1);
            double speed = weather.WindSpeedKilometersPerSecond * (1 + 0.25 * weather.GetActivity (seconds));
            double compression = 1;
            foreach (var eruption in weather.SignificantEruptions.Update (weather, seconds)) {
                var threat = SpaceWeatherAlerts.GetThreat (star, eruption, positionEcl);
                double since = seconds - threat.ArrivalSeconds;
                if (since < 0 || threat.Spike <= 0)
                    continue;
                double fade = Math.Exp (-since / 43200);
                speed = Math.Max (speed, eruption.Speed * fade);
                compression += threat.Spike * fade;
            }
            double density = 5e6 * compression * AstronomicalUnit * AstronomicalUnit / (distance * distance);
            double field = 5 * AstronomicalUnit / distance * Math.Sin (2 * Math.PI * seconds / (27 * 86400));
            return new SolarWindReading (speed, density * ProtonMass * speed * speed * 1e6, field);
        }
    }

    /// <summary>
    /// Dose from the particle events of eruptions.
    /// </summary>
    public static class ParticleEvents
    {
        /// <summary>
        /// Dose rate per pfu of proton flux, in Gy/s.
        /// </summary>
        const double RatePerFlux = 1e-9;

        /// <summary>
        /// The dose rate at a position from the particle events reaching it, in the star's light,
        /// shielded near a body with a magnetosphere; fills one term per event.
        /// </summary>
        public static UnitValue ComputeDoseRate (double3 positionEcl, IParentBody parent, StarExposure exposure, double seconds, List<DoseTerm> terms)
        {
            terms.Clear ();
            double shielding = 1;
            if (parent != null && Radiation.HasMagnetosphere (parent)) {
                double ratio = (positionEcl - parent.GetPositionEcl ()).Length () / parent.MeanRadius;
                shielding = Math.Clamp ((ratio - 1) / 9, 0, 1);
            }
            double total = 0;
            foreach (var (eruption, flux) in SpaceWeatherAlerts.Fluxes (positionEcl, seconds)) {
                double rate = flux * RatePerFlux * exposure.Factor * shielding;
                terms.Add (new DoseTerm (eruption.Seconds, rate));
                total += rate;
            }
            return new UnitValue (total);
        }
    }

    /// <summary>
    /// The shielding of parts by their own mass and by the tanks next to them.
    /// </summary>
    public static class RadiationShield
    {
        static readonly List<DoseTerm> terms = new ();

        static double SurfaceArea (Part part) =>
            2 * Math.PI * part.Radius * (part.Radius + part.Length);

        /// <summary>
        /// The mass around the part's space: its structure and contents, in kg.
        /// </summary>
        public static float ComputeMass (Part part) =>
            (float)(part.DryMass + PartModules.Own<Mole> (part).Sum (mole => mole.Mass));

        /// <summary>
        /// Shield mass per area of the part's surface, in kg/m².
        /// </summary>
        public static double ComputeArealDensity (Part part) => ComputeMass (part) / SurfaceArea (part);

        /// <summary>
        /// The fraction of the part's surface covered by the ends of tanks next to it.
        /// </summary>
        public static void GetTransmission (Part part, out double tankCover)
        {
            var neighbours = part.TreeChildren.Append (part.TreeParent).Where (next => next != null);
            double covered = neighbours.Where (next => PartModules.Own<Tank> (next).Any ())
                .Sum (next => Math.PI * Math.Pow (Math.Min (next.Radius, part.Radius), 2));
            tankCover = Math.Min (1, covered / SurfaceArea (part));
        }

        /// <summary>
        /// What gets through the part's shielding: galactic rays barely stopped, belt particles
        /// well, event particles also by the tanks' cover.
        /// </summary>
        public static ShieldTransmission GetTransmission (Part part)
        {
            double density = ComputeArealDensity (part);
            GetTransmission (part, out double cover);
            return new ShieldTransmission {
                Galactic = Math.Exp (-density / 1000),
                Belts = Math.Exp (-density / 20),
                Star = Math.Exp (-density / 50) * (1 - 0.5 * cover)
            };
        }

        /// <summary>
        /// The dose rate inside a part now, in Gy/s.
        /// </summary>
        internal static double DoseRateIn (Part part)
        {
            var vehicle = part.Tree.OwningVehicle;
            var positionEcl = vehicle.GetPositionEcl ();
            var rates = Radiation.ComputeDoseRates (vehicle.Parent, vehicle.GetPositionCci (), positionEcl, double.NaN);
            var events = ParticleEvents.ComputeDoseRate (positionEcl, vehicle.Parent, rates.StarExposure, Universe.GetElapsedSeconds (), terms);
            var transmission = GetTransmission (part);
            return (rates.Through (ref transmission) + events * transmission.Star).Value ();
        }
    }
}
