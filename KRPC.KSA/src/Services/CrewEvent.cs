using KRPC.Utils;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using System;
using System.Collections.Generic;

namespace KRPC.KSA.Services
{
	/// <summary>
	/// A scheduled crew event.
	/// </summary>
	[KRPCClass(Service = "KSA")]
	public class CrewEvent : Equatable<CrewEvent>, IGameObjectState
	{
		/// <summary>
		/// This buffer is shared and cleared on each call. Results are copied out of it, so the
		/// returned list never refers to it.
		/// </summary>
		static readonly List<global::KSA.CrewEvent> events = [];

		readonly Vehicle vehicle;

		private CrewEvent(Vehicle vehicle, global::KSA.CrewEvent crewEvent, global::KSA.UniverseTime now)
		{
			this.vehicle = vehicle;
			// The kitten is identified by name.
			Kitten = new Kitten(crewEvent.Kitten.Name);
			Stage = crewEvent.Stage.Map<CrewStage>();
			Hazard = crewEvent.Hazard.Map<CrewHazard>();
			// UT is fixed when the event is built: a now of 1,000 s plus 250 s remaining gives
			// 1,250. Later calls to TimeTo count down from it.
			UT = (now + crewEvent.Remaining).Seconds();
		} // end constructor

		/// <inheritdoc/>
		public override bool Equals(CrewEvent other)
			=> other is not null
				&& vehicle.Equals(other.vehicle)
				&& Kitten.Equals(other.Kitten)
				&& Stage == other.Stage
				&& Hazard == other.Hazard
				&& UT.Equals(other.UT);

		/// <inheritdoc/>
		public GameObjectState GameObjectState
			=> vehicle.GameObjectState;

		/// <inheritdoc/>
		public override int GetHashCode()
			=> HashCode.Combine(vehicle, Kitten, Stage, Hazard, UT);

		internal static List<CrewEvent> Of(Vehicle vehicle)
		{
			events.Clear();
			vehicle.InternalVehicle.AddCrewEvents(events);
			// This comparison sets the order of the returned list.
			events.Sort(global::KSA.CrewCountdown.Comparison);

			var now = global::KSA.Universe.GetElapsedTime();
			var result = new List<CrewEvent>(events.Count);

			foreach (var evt in events)
				result.Add(new CrewEvent(vehicle, evt, now));

			return result;
		} // end

		/// <summary>
		/// The kitten.
		/// </summary>
		[KRPCProperty]
		public Kitten Kitten { get; }

		/// <summary>
		/// The scheduled stage.
		/// </summary>
		[KRPCProperty]
		public CrewStage Stage { get; }

		/// <summary>
		/// The hazard that triggers the event.
		/// </summary>
		[KRPCProperty]
		public CrewHazard Hazard { get; }

		/// <summary>
		/// The universe time, in seconds, the event triggers at.
		/// </summary>
		[KRPCProperty]
		public double UT { get; }

		/// <summary>
		/// Seconds until the event triggers.
		/// </summary>
		[KRPCProperty]
		public float TimeTo => (float)Math.Max(0d, UT - global::KSA.Universe.GetElapsedSeconds());
	} // end
} // end
