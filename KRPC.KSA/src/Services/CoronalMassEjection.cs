using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;
using System;
using System.Collections.Generic;

using SpaceWeatherAlerts = KSA.SpaceWeatherAlerts;

namespace KRPC.KSA.Services
{
	/// <summary>
	/// An eruption from a star.
	/// </summary>
	[KRPCClass(Service = "KSA")]
	public partial class CoronalMassEjection : Equatable<CoronalMassEjection>, IGameObjectState
	{
		// Eruptions older than three days are not listed.
		const double RecentSeconds = 3d * 24d * 60d * 60d;

		// The smallest spike at which an eruption counts as incoming.
		const double IncomingSpike = 2d;

		readonly global::KSA.StellarBody star;
		readonly global::KSA.Eruption eruption;

		internal CoronalMassEjection(global::KSA.StellarBody star, global::KSA.Eruption eruption)
		{
			// star is required because GameObjectState, Star and Forecast all use it.
			this.star = star ?? throw new ArgumentNullException(nameof(star));
			this.eruption = eruption;
		} // end

		/// <inheritdoc/>
		public override bool Equals(CoronalMassEjection other)
			=> other is not null && star == other.star && eruption.Equals(other.eruption);

		/// <inheritdoc/>
		public override int GetHashCode()
			=> HashCode.Combine(star, eruption);

		/// <inheritdoc/>
		public GameObjectState GameObjectState
			=> Vehicles.StateOf(star);

		/// <summary>
		/// The star the eruption comes from.
		/// </summary>
		[KRPCProperty]
		public Body Star
			=> new Body(star);

		/// <summary>
		/// The universe time, in seconds, that the eruption arrives at a vehicle. NaN if the eruption is not heading for the vehicle.
		/// </summary>
		/// <param name="vehicle">The vehicle the eruption is to reach.</param>
		[KRPCMethod]
		public double ArrivalTime(Vehicle vehicle)
		{
			if (vehicle == null)
				throw new ArgumentNullException(nameof(vehicle));

			var internalVehicle = vehicle.InternalVehicle;
			return Forecast(internalVehicle.GetPositionEcl(), out _);
		} // end

		/// <summary>
		/// The uncertainty of the forecast arrival of the eruption at a vehicle. NaN if the eruption is not heading for the vehicle.
		/// </summary>
		/// <param name="vehicle">The vehicle the eruption is to reach.</param>
		[KRPCMethod]
		public float ArrivalUncertainty(Vehicle vehicle)
		{
			if (vehicle == null)
				throw new ArgumentNullException(nameof(vehicle));

			var internalVehicle = vehicle.InternalVehicle;

			Forecast(internalVehicle.GetPositionEcl(), out var band);
			return (float)band;
		} // end

		// Predict the arrival at a position. The band and the arrival are NaN if the eruption is not incoming there.
		double Forecast(double3 positionEcl, out double band)
		{
			// band starts as NaN, so it stays NaN on the early return below.
			band = double.NaN;

			var now = global::KSA.Universe.GetElapsedSeconds();

			if (!IsIncoming(star, eruption, positionEcl, now, out var threat))
				return double.NaN;

			// Both the arrival time and the band are computed for the current universe time.
			return SpaceWeatherAlerts.ForecastArrival(star.BodyTemplate.SpaceWeather, eruption, threat.ArrivalSeconds, now, ref band);
		} // end

		// Whether the eruption has flashed, has yet to arrive at the position, and is strong enough to count.
		static bool IsIncoming(global::KSA.StellarBody star, in global::KSA.Eruption eruption, double3 positionEcl, double seconds, out SpaceWeatherAlerts.Threat threat)
		{
			threat = SpaceWeatherAlerts.GetThreat(star, eruption, positionEcl);

			// The flash has already been seen, the arrival is still ahead and the spike is at
			// least IncomingSpike. Any eruption failing one of these does not count.
			return threat.FlashSeconds <= seconds
				&& threat.ArrivalSeconds > seconds
				&& threat.Spike >= IncomingSpike;
		} // end

		internal static IList<CoronalMassEjection> Recent(global::KSA.StellarBody star)
		{
			var result = new List<CoronalMassEjection>();
			var weather = star.BodyTemplate.SpaceWeather;

			// Bodies that do not erupt have no eruptions.
			if (weather.Eruptions is null)
				return result;

			var now = global::KSA.Universe.GetElapsedSeconds();
			var eruptions = weather.SignificantEruptions.Update(weather, now);

			foreach (var eruption in eruptions)
			{
				// This keeps eruptions in the window from now minus three days to now, and skips
				// future ones. At now = 300,000 s it keeps 40,800 s to 300,000 s.
				if (eruption.Seconds > now || eruption.Seconds < now - RecentSeconds)
					continue;

				result.Add(new CoronalMassEjection(star, eruption));
			} // end

			return result;
		} // end

		internal static IList<CoronalMassEjection> Incoming(double3 positionEcl)
		{
			var result = new List<CoronalMassEjection>();
			var now = global::KSA.Universe.GetElapsedSeconds();

			foreach (var star in global::KSA.Universe.Stars)
			{
				var weather = star.BodyTemplate.SpaceWeather;
				var distance = (positionEcl - star.GetPositionEcl()).Length();

				// Stars with no eruptions or out of reach are skipped before any eruption is
				// checked.
				if (weather.Eruptions is null || !SpaceWeatherAlerts.IsWithinReach(distance))
					continue;

				// An eruption at half the wind speed bounds how far back one still on its way can have started.
				var travel = distance / (0.5 * weather.WindSpeedKilometersPerSecond * 1000d);
				var oldest = now - travel;

				foreach (var eruption in weather.SignificantEruptions.Update(weather, now))
				{
					if (eruption.Seconds > now || eruption.Seconds < oldest)
						continue;

					// The time window is only a bound. IsIncoming decides whether the eruption
					// counts.
					if (!IsIncoming(star, eruption, positionEcl, now, out _))
						continue;

					result.Add(new CoronalMassEjection(star, eruption));
				} // end foreach
			} // end foreach

			return result;
		} // end
	} // end class
} // end namespace
