using System.Collections.Generic;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Life support of a habitat zone
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public class LifeSupport : Equatable<LifeSupport>, IGameObjectState
    {
        /// <summary>
        /// One shared list is reused for all forecast calculations. It is cleared on every Forecast
        /// read, so its contents are valid only until the next read.
        /// </summary>
        static readonly List<LifeSupportForecast> forecasts = new List<LifeSupportForecast>();

        readonly Vehicle vehicle;
        readonly HabitatZone zone;

        /// <summary>
        /// A null zone means the whole vehicle: the worst zone with kittens, or else the first
        /// zone.
        /// </summary>
        internal LifeSupport (Vehicle vehicle, HabitatZone zone = null)
        {
            this.vehicle = vehicle;
            this.zone = zone;
        }

        public override bool Equals (LifeSupport other) =>
            other != null && vehicle.Equals(other.vehicle) && object.Equals(zone, other.zone);

        public GameObjectState GameObjectState => zone == null ? vehicle.GameObjectState : zone.GameObjectState;

        /// <summary>
        /// Equal instances have equal zones, so hashing the zone alone is consistent with Equals.
        /// </summary>
        public override int GetHashCode () => zone == null ? vehicle.GetHashCode() : zone.GetHashCode();

        private LifeSupportForecast Forecast
        {
            get
            {
                var internalVehicle = vehicle.InternalVehicle;
                var internalZone = zone?.InternalZone;
                var parts = internalVehicle.Parts;
                // Habitat zones must exist before forecasts are computed, or zone forecasts could
                // be missing.
                parts.EnsureHabitatZones();
                forecasts.Clear();
                global::KSA.LifeSupport.ComputeZoneForecasts(parts, parts.Moles.States, null,
                    false, internalVehicle.GetOutsideAir(), forecasts);
                if (internalZone == null)
                {
                    // A vehicle without habitat zones gets an empty forecast: zero kittens and
                    // zero supplies.
                    if (forecasts.Count == 0)
                        return new LifeSupportForecast(0, 0f, 0f, 0, 0, false, internalVehicle.GetOutsideAir(),
                            false);
                    var worst = global::KSA.LifeSupport.FindWorst(forecasts);
                    // An uncrewed worst zone is replaced by the first zone, so an empty vehicle
                    // still reports a forecast.
                    return worst.Kittens == 0 ? forecasts[0] : worst;
                }
                foreach (var forecast in forecasts)
                {
                    // Zones are matched by number. A zone that is no longer present throws.
                    if (forecast.Zone == internalZone.Number) return forecast;
                }
                throw new System.InvalidOperationException("The habitat zone has no forecast");
            }
        }

        /// <summary>
        /// Number of kittens in the habitat zone
        /// </summary>
        [KRPCProperty]
        public int Kittens => Forecast.Kittens;

        /// <summary>
        /// Mass of air in the habitat zone, in kilograms
        /// </summary>
        [KRPCProperty]
        public float AirMass => Forecast.AirMass;

        /// <summary>
        /// Mass of water in the habitat zone, in kilograms
        /// </summary>
        [KRPCProperty]
        public float WaterMass => Forecast.WaterMass;

        /// <summary>
        /// Number of meals in the habitat zone
        /// </summary>
        [KRPCProperty]
        public int Meals => Forecast.Meals;

        /// <summary>
        /// Time until the air is used up, in seconds
        /// </summary>
        [KRPCProperty]
        public float AirTime => Seconds(Forecast.AirRemaining);

        /// <summary>
        /// Time until the scrubber canisters are used up, in seconds
        /// </summary>
        [KRPCProperty]
        public float ScrubberTime => Seconds(Forecast.ScrubberRemaining);

        /// <summary>
        /// Time until the water is used up, in seconds
        /// </summary>
        [KRPCProperty]
        public float WaterTime => Seconds(Forecast.WaterRemaining);

        /// <summary>
        /// Time until the food is used up, in seconds
        /// </summary>
        [KRPCProperty]
        public float FoodTime => Seconds(Forecast.FoodRemaining);

        /// <summary>
        /// Time until the most limited life support supply is used up, in seconds
        /// </summary>
        [KRPCProperty]
        public float Time => Seconds(Forecast.LevelRemaining);

        /// <summary>
        /// Life support supply which limits the level
        /// </summary>
        [KRPCProperty]
        public LifeSupportSupply LimitingSupply => Forecast.FindLimitSupply().Map<LifeSupportSupply>();

        /// <summary>
        /// Life support level of the habitat zone
        /// </summary>
        [KRPCProperty]
        public LifeSupportLevel Level => Forecast.Level.Map<LifeSupportLevel>();

        /// <summary>
        /// Time until the life support level changes, in seconds. Infinite if the level never
        /// changes.
        /// </summary>
        [KRPCProperty]
        public float TimeToNextLevel => Seconds(Forecast.TimeToNextLevel);

        private static float Seconds (global::KSA.UniverseTime time) => (float)LifeSupportForecast.ToSeconds(time);
    }
}
