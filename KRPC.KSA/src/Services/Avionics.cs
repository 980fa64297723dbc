using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// An Avionics module, which absorbs a radiation dose and wears over time.
    /// It can be created by calling <see cref="Part.Avionics"/>.
    /// </summary>
    [KRPC.Service.Attributes.KRPCClass (Service = "KSA")]
    public class Avionics : Equatable<Avionics>, IGameObjectState
    {
        readonly global::KSA.Avionics module;

        internal Avionics (Part part, global::KSA.Avionics module)
        {
            Part = part;
            this.module = module;
        }

        public override bool Equals (Avionics other)
        {
            // Equality follows the wrapped game module, so separate wrappers around the same
            // module compare equal and hash alike.
            return !ReferenceEquals (other, null) && module == other.module;
        }

        /// <summary>
        /// The module's object state follows its part.
        /// </summary>
        public GameObjectState GameObjectState { get => Part.GameObjectState; }

        public override int GetHashCode ()
        {
            return module.GetHashCode ();
        }

        /// <summary>
        /// The part the avionics module is attached to.
        /// </summary>
        [KRPC.Service.Attributes.KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// The health of the avionics module.
        /// </summary>
        [KRPC.Service.Attributes.KRPCProperty]
        public AvionicsHealth Health {
            get {
                // Any game health other than Failed or Worn maps to Ok.
                switch (module.ComputeHealth ()) {
                case global::KSA.AvionicsHealth.Failed:
                    return AvionicsHealth.Failed;
                case global::KSA.AvionicsHealth.Worn:
                    return AvionicsHealth.Worn;
                default:
                    return AvionicsHealth.Ok;
                }
            }
        }

        /// <summary>
        /// The dose absorbed by the avionics module, in Gray.
        /// </summary>
        [KRPC.Service.Attributes.KRPCProperty]
        public float Dose {
            // The value is narrowed to float, so very large or very precise doses lose digits.
            get => (float)module.DoseGy;
        }

        /// <summary>
        /// The dose tolerance of the avionics module, in Gray.
        /// </summary>
        [KRPC.Service.Attributes.KRPCProperty]
        public float Tolerance {
            get => (float)module.ToleranceGy;
        }

        /// <summary>
        /// The rate at which the avionics module absorbs dose.
        /// </summary>
        [KRPC.Service.Attributes.KRPCProperty]
        public float DoseRate {
            get => (float)module.DoseRate;
        }

        /// <summary>
        /// The number of seconds for which the avionics module is expected to remain operational.
        /// </summary>
        [KRPC.Service.Attributes.KRPCProperty]
        public float TimeLeft {
            get => (float)module.ComputeSecondsLeft ();
        }

        /// <summary>
        /// Whether the avionics module is currently rebooting.
        /// </summary>
        [KRPC.Service.Attributes.KRPCProperty]
        public bool Rebooting {
            // Rebooting is judged against the universe's elapsed time at the moment of the read.
            get => module.IsRebooting (global::KSA.Universe.GetElapsedSeconds ());
        }
    }

    /// <summary>
    /// A Battery module. Batteries store electricity for the equipment on a vehicle.
    /// It can be created by calling <see cref="Part.Batteries"/>.
    /// </summary>
    [KRPC.Service.Attributes.KRPCClass (Service = "KSA")]
    public class Battery : Equatable<Battery>, IGameObjectState
    {
        readonly global::KSA.Battery module;

        internal Battery (Part part, global::KSA.Battery module)
        {
            Part = part;
            this.module = module;
        }

        public override bool Equals (Battery other)
        {
            // Equality and hashing both use the wrapped battery module, keeping them consistent.
            return !ReferenceEquals (other, null) && module == other.module;
        }

        public GameObjectState GameObjectState { get => Part.GameObjectState; }

        public override int GetHashCode ()
        {
            return module.GetHashCode ();
        }

        /// <summary>
        /// The part the battery module is attached to.
        /// </summary>
        [KRPC.Service.Attributes.KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// The total electrical energy that the battery can store.
        /// </summary>
        [KRPC.Service.Attributes.KRPCProperty]
        public float EnergyCapacity {
            get {
                // Part.InternalPart is evaluated and discarded, so whatever that getter checks
                // runs before the capacity is read.
                _ = Part.InternalPart;
                return module.MaximumCapacity.Value ();
            }
        }

        /// <summary>
        /// The electrical energy that the battery holds now.
        /// </summary>
        internal float StoredEnergy => KRPC.KSA.Utils.ModuleStates.Of<global::KSA.Battery, BatteryState> (Part.InternalVehicle, module).StoredEnergy;
    }
}
