/*
 * Wraps a maneuver burn in a vehicle's flight-computer burn plan for kRPC clients. Nearly every
 * member goes through InternalBurn, which scans the plan and throws ObjectDestroyedException once
 * the burn or its vehicle is gone. Timing data such as ignition time, burn duration and remaining
 * delta-v comes from the flight computer's BurnTarget, and only while this burn is the plan's
 * first executable burn; otherwise those members return NaN or the planned values. Setters
 * validate input, write to the burn, then call BurnUpdated so the flight computer sees the change.
 */
using System;
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    [KRPCClass (Service = "KSA")]
    public class Burn : Equatable<Burn>, IGameObjectState
    {
        /// <summary>
        /// The vehicle is kept so that the burn's plan can be found and checked again on every
        /// access.
        /// </summary>
        readonly global::KSA.Vehicle vehicle;
        readonly global::KSA.Burn burn;

        internal Burn (global::KSA.Vehicle vehicle, global::KSA.Burn burn)
        {
            this.vehicle = vehicle;
            this.burn = burn;
        }

        public override bool Equals(Burn other)
        {
            return other is not null && ReferenceEquals(burn, other.burn);
        }

        /// <summary>
        /// State is the least alive of the vehicle's state and Active or Paused, depending on
        /// whether the burn is still in the plan.
        /// </summary>
        public GameObjectState GameObjectState => GameObjectStates.LeastAlive(Vehicles.StateOf(vehicle), InPlan ? GameObjectState.Active : GameObjectState.Paused);

        /// <summary>
        /// An identity hash, matching the reference equality used in Equals.
        /// </summary>
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(burn);

        /// <summary>
        /// A Vehicle wrapper is built on each access only to reach its flight computer.
        /// </summary>
        FlightComputer Computer => new Vehicle(vehicle).InternalVehicle.FlightComputer;

        global::KSA.Burn InternalBurn
        {
            get
            {
                if (!InPlan)
                    throw new KRPC.Service.KRPC.ObjectDestroyedException("The burn has been removed");
                return burn;
            }
        }

        internal FlightPlan FlightPlan => InternalBurn.FlightPlan;

        /// <summary>
        /// A linear scan comparing plan entries to this burn by reference, skipping indices where
        /// TryGetBurn fails. Every InternalBurn access pays this cost.
        /// </summary>
        bool InPlan
        {
            get
            {
                if (!Vehicles.Exists(vehicle))
                    return false;
                BurnPlan plan = vehicle.FlightComputer.BurnPlan;
                global::KSA.Burn candidate = null;
                for (int i = 0; i < plan.BurnCount; i++)
                {
                    if (plan.TryGetBurn(i, out candidate) && ReferenceEquals(candidate, burn))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the flight computer's active target only when this burn is the plan's first
        /// executable burn and the ignition time is before EndOfTime. A null result means "not
        /// timed" to the members below.
        /// </summary>
        BurnTarget Target
        {
            get
            {
                FlightComputer computer = Computer;
                global::KSA.Burn next = computer.BurnPlan.FindFirstExecutableBurn();
                if (!ReferenceEquals(next, InternalBurn) || computer.Burn is null)
                    return null;
                return computer.Burn.IgnitionTime >= UniverseTime.EndOfTime ? null : computer.Burn;
            }
        }

        internal bool IsTimed => Target is not null;

        [KRPCProperty]
        public double UT
        {
            get => InternalBurn.Time.Seconds();
            set
            {
                // Checks run in order: a finite value; the burn is still present (InternalBurn
                // throws otherwise); a time strictly after now, so the current time is rejected;
                // and a time that falls within a predicted trajectory patch.
                if (!double.IsFinite(value))
                    throw new ArgumentException("The time is not a finite number");

                global::KSA.Burn currentBurn = InternalBurn;
                if (!(value > Universe.GetElapsedSeconds()))
                    throw new ArgumentException("The time of the burn is not in the future");

                UniverseTime time = new UniverseTime(value);
                if (new Vehicle(vehicle).InternalVehicle.FlightPlan.TryFindPatch(time) is null)
                    throw new ArgumentException("The time of the burn is beyond the predicted trajectory");

                // The time is written before BurnUpdated so the flight computer recomputes with
                // the new value.
                currentBurn.Time = time;
                Computer.BurnUpdated(currentBurn);
            }
        }

        /// <summary>
        /// Negative once the burn's time has passed.
        /// </summary>
        [KRPCProperty]
        public float TimeTo => (float)(InternalBurn.Time - Universe.GetElapsedTime()).Seconds();

        [KRPCProperty]
        public float Prograde
        {
            // The VLF vector maps X to prograde, Y to normal and Z to radial; the Normal and
            // Radial properties use the same mapping.
            get => (float)InternalBurn.DeltaVVlf.X;
            set => SetDeltaV(0, value);
        }

        [KRPCProperty]
        public float Normal
        {
            get => (float)InternalBurn.DeltaVVlf.Y;
            set => SetDeltaV(1, value);
        }

        [KRPCProperty]
        public float Radial
        {
            get => (float)InternalBurn.DeltaVVlf.Z;
            set => SetDeltaV(2, value);
        }

        [KRPCProperty]
        public float DeltaV => (float)InternalBurn.DeltaVVlf.Length();

        /// <summary>
        /// While timed, this is the length of the target's delta-v still to go; otherwise it is the
        /// full planned delta-v.
        /// </summary>
        [KRPCProperty]
        public float RemainingDeltaV => Target is { } target ? target.DeltaVToGoCci.Length() : DeltaV;

        [KRPCProperty]
        public double IgnitionTime
        {
            get
            {
                BurnTarget target = Target;
                // NaN whenever this burn is not the active timed target.
                return target is null ? double.NaN : target.IgnitionTime.Seconds();
            }
        }

        [KRPCProperty]
        public float BurnTime
        {
            get
            {
                BurnTarget target = Target;
                return (float)(target is null ? double.NaN : target.BurnDuration);
            }
        }

        [KRPCProperty]
        public Orbit Orbit => new Orbit(this, 0);

        /// <summary>
        /// Static cache shared by every Burn instance and passed to each dose-rate computation.
        /// </summary>
        static readonly OrbitDoseAverageCache orbitDoseAverages = new OrbitDoseAverageCache();

        [KRPCProperty]
        public float OrbitAverageDoseRate
        {
            get
            {
                // Uses the orbit after the burn; NaN when there is no post-burn patch or when the
                // result is not an average estimate.
                global::KSA.Orbit postBurnOrbit = InternalBurn.GetPostBurnPatch()?.Orbit;
                if (postBurnOrbit is null)
                    return float.NaN;
                OrbitDose dose = Radiation.ComputeOrbitDoseRates(postBurnOrbit, postBurnOrbit.Parent.GetPositionEcl(), orbitDoseAverages, double.NaN);
                if (dose.Status != OrbitDoseStatus.AverageEstimate)
                    return float.NaN;
                return (float)dose.Rates.Total.Value();
            }
        }

        [KRPCProperty]
        public ReferenceFrame ReferenceFrame => new ReferenceFrame(this);

        [KRPCMethod]
        public Tuple<double, double, double> Position (ReferenceFrame referenceFrame)
        {
            return referenceFrame.PositionFromEcl(PositionEcl).ToTuple();
        }

        [KRPCMethod]
        public Tuple<double, double, double> Direction (ReferenceFrame referenceFrame)
        {
            // NormalizeOrZero gives a zero vector for a zero burn. BurnVector instead keeps the
            // full magnitude.
            double3 vlfDirection = InternalBurn.DeltaVVlf.NormalizeOrZero();
            return referenceFrame.DirectionFromEcl(vlfDirection.Transform(Vlf2Ecl)).ToTuple();
        }

        [KRPCMethod]
        public Tuple<double, double, double> BurnVector (ReferenceFrame referenceFrame)
        {
            return referenceFrame.DirectionFromEcl(InternalBurn.DeltaVVlf.Transform(Vlf2Ecl)).ToTuple();
        }

        [KRPCMethod]
        public Tuple<double, double, double> RemainingBurnVector (ReferenceFrame referenceFrame)
        {
            BurnTarget target = Target;
            if (target is null)
                return BurnVector(referenceFrame);
            // The float delta-v to go is widened to double and rotated from CCI to CCE using the
            // parent of the vehicle's current orbit.
            float3 toGo = target.DeltaVToGoCci;
            double3 cci = double3.Unpack(ref toGo, default);
            double3 ecl = cci.Transform(new Vehicle(vehicle).InternalVehicle.Orbit.Parent.GetCci2Cce());
            return referenceFrame.DirectionFromEcl(ecl).ToTuple();
        }

        internal IParentBody Body => InternalBurn.Patch.Orbit.Parent;

        internal double3 PositionEcl
        {
            get
            {
                global::KSA.Burn currentBurn = InternalBurn;
                global::KSA.Orbit orbit = currentBurn.Patch.Orbit;
                // Evaluated on the burn's own patch at the burn time, as a CCI offset from the
                // patch parent, then rotated and translated into ecliptic coordinates.
                double3 cci = orbit.GetStateVectorsAt(currentBurn.Time).PositionCci;
                return orbit.Parent.GetPositionEcl() + cci.Transform(orbit.Parent.GetCci2Cce());
            }
        }

        internal doubleQuat Vlf2Ecl
        {
            get
            {
                global::KSA.Burn currentBurn = InternalBurn;
                global::KSA.Orbit orbit = currentBurn.Patch.Orbit;
                StateVectors state = orbit.GetStateVectorsAt(currentBurn.Time);
                // The VLF axes come from the orbital state at burn time; when no rotation can be
                // derived, this throws.
                if (VehicleReferenceFrameEx.GetVlf2Cci(state.PositionCci, state.VelocityCci) is not { } vlf2Cci)
                    throw new InvalidOperationException("The burn has no orbital direction");
                return doubleQuat.Concatenate(vlf2Cci, orbit.Parent.GetCci2Cce());
            }
        }

        [KRPCMethod]
        public void Remove()
        {
            // After removal InPlan becomes false, so any later member access on this object throws
            // ObjectDestroyedException.
            Computer.RemoveBurn(InternalBurn);
        }

        /// <summary>
        /// Axis 0 sets X, 1 sets Y and any other value sets Z. The vector is read, one component is
        /// replaced, and the whole vector is assigned back before BurnUpdated.
        /// </summary>
        void SetDeltaV(int axis, double value)
        {
            if (!double.IsFinite(value))
                throw new ArgumentException("The change in velocity is not a finite number");

            global::KSA.Burn currentBurn = InternalBurn;
            double3 deltaV = currentBurn.DeltaVVlf;
            if (axis == 0)
                deltaV.X = value;
            else if (axis == 1)
                deltaV.Y = value;
            else
                deltaV.Z = value;

            currentBurn.DeltaVVlf = deltaV;
            Computer.BurnUpdated(currentBurn);
        }
    }
}
