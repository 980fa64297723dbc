using System;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Mission of a vehicle
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public class Mission : Equatable<Mission>, IGameObjectState
    {
        readonly Vehicle vehicle;

        /// <summary>
        /// Identity is the vehicle. The mission plan is read again from the vehicle on every
        /// access.
        /// </summary>
        internal Mission (Vehicle vehicle)
        {
            this.vehicle = vehicle;
        }

        public override bool Equals (Mission other) => other != null && vehicle.Equals(other.vehicle);

        public GameObjectState GameObjectState
        {
            get
            {
                // The vehicle's own state takes precedence. A live vehicle whose plan was removed
                // reports the mission as destroyed.
                var state = vehicle.GameObjectState;
                if (state != GameObjectState.Alive) return state;
                return vehicle.InternalVehicle.Parts.Mission == null
                    ? GameObjectState.Destroyed : GameObjectState.Alive;
            }
        }

        public override int GetHashCode () => vehicle.GetHashCode();

        /// <summary>
        /// Throws ObjectDestroyedException rather than returning null, in line with
        /// GameObjectState.
        /// </summary>
        private MissionPlan Plan =>
            vehicle.InternalVehicle.Parts.Mission
            ?? throw new KRPC.Service.KRPC.ObjectDestroyedException("The vehicle no longer has a mission");

        /// <summary>
        /// The legs are recomputed from the plan on each access. Nothing is cached, so plan changes
        /// show up immediately.
        /// </summary>
        internal MissionLegs PlannedLegs => MissionPicker.ComputeLegs(Plan);

        internal MissionLegs RemainingLegs
        {
            get
            {
                var internalVehicle = vehicle.InternalVehicle;
                var plannedLegs = PlannedLegs;
                // Remaining legs come from the planned legs and the time elapsed since the
                // vehicle's launch.
                return MissionProgress.FromLaunch(ref plannedLegs,
                    Universe.GetElapsedTime() - internalVehicle.LaunchGameTime);
            }
        }

        /// <summary>
        /// Destination of the mission
        /// </summary>
        [KRPCProperty]
        public MissionDestination Destination => Plan.Destination == global::KSA.MissionDestination.OtherBody ? MissionDestination.Body : Plan.Destination.Map<MissionDestination>();

        /// <summary>
        /// Body the mission targets, if any
        /// </summary>
        [KRPCProperty(Nullable = true)]
        public Body Body
        {
            get
            {
                var plan = Plan;
                var system = Universe.CurrentSystem;
                // Low orbit targets the home body. Another body is looked up by its id and must be
                // a parent body. Every other case has no body.
                switch (plan.Destination)
                {
                case global::KSA.MissionDestination.LowOrbit:
                    return system?.HomeBody == null ? null : new Body(system.HomeBody);
                case global::KSA.MissionDestination.OtherBody:
                    if (system != null && system.All.TryGet(plan.BodyId, out var astro)
                        && astro is IParentBody body)
                        return new Body(body);
                    return null;
                default:
                    return null;
                }
            }
        }

        /// <summary>
        /// Arrival type of the mission
        /// </summary>
        [KRPCProperty]
        public MissionArrival Arrival => Plan.Arrival.Map<MissionArrival>();

        /// <summary>
        /// Trip type of the mission
        /// </summary>
        [KRPCProperty]
        public MissionTrip Trip => Plan.Trip.Map<MissionTrip>();

        /// <summary>
        /// Whether the duration of the mission is custom
        /// </summary>
        [KRPCProperty]
        public bool Custom => Plan.Custom;

        /// <summary>
        /// Duration of the mission if it is custom, in seconds
        /// </summary>
        [KRPCProperty]
        public float CustomLength => (float)Plan.CustomLength.Seconds();

        /// <summary>
        /// Duration to stay at the destination if the arrival mode is a staying one, in seconds
        /// </summary>
        [KRPCProperty]
        public float Stay => (float)Plan.Stay.Seconds();

        /// <summary>
        /// Whether the mission schedule can be calculated for the vehicle
        /// </summary>
        [KRPCProperty]
        public bool Feasible => PlannedLegs.Status == MissionLegsStatus.Ok;

        /// <summary>
        /// Time to get from the launch site to the destination, in seconds
        /// </summary>
        [KRPCProperty]
        public float OutTime => (float)PlannedLegs.Out.Seconds();

        /// <summary>
        /// Time the vehicle stays at the destination, in seconds
        /// </summary>
        [KRPCProperty]
        public float StayTime => (float)PlannedLegs.Stay.Seconds();

        /// <summary>
        /// Time to return from the destination, in seconds
        /// </summary>
        [KRPCProperty]
        public float BackTime => (float)PlannedLegs.Back.Seconds();

        /// <summary>
        /// Time the vehicle waits at the destination in case of a return mission, in seconds
        /// </summary>
        [KRPCProperty]
        public float ReturnWait => (float)PlannedLegs.ReturnWait.Seconds();

        /// <summary>
        /// Total duration of the mission, in seconds
        /// </summary>
        [KRPCProperty]
        public float TotalTime => (float)PlannedLegs.Total.Seconds();

        /// <summary>
        /// Duration of the mission which is not completed yet, in seconds
        /// </summary>
        [KRPCProperty]
        public float TimeLeft => (float)RemainingLegs.Total.Seconds();

        /// <summary>
        /// The game time, in seconds, when the outbound leg ends. NaN if the mission has no
        /// outbound leg with a known end.
        /// </summary>
        [KRPCProperty]
        public double ArrivalUT => Plan.ArrivedAt?.Seconds() ?? double.NaN;

        /// <summary>
        /// The game time, in seconds, when the mission ends. NaN if the mission has no final leg
        /// with a known end.
        /// </summary>
        [KRPCProperty]
        public double DepartureUT => Plan.LeftAt?.Seconds() ?? double.NaN;
    }
}
