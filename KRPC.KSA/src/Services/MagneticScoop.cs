using System;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Magnetic scoop of a part
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public class MagneticScoop : Equatable<MagneticScoop>, IGameObjectState
    {
        readonly global::KSA.MagneticScoop module;

        internal MagneticScoop (Part part, global::KSA.MagneticScoop module)
        {
            Part = part;
            this.module = module;
        }

        public override bool Equals (MagneticScoop other) => other != null && module == other.module;

        public GameObjectState GameObjectState => Part.GameObjectState;

        public override int GetHashCode () => module.GetHashCode();

        /// <summary>
        /// Part the scoop is on
        /// </summary>
        [KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// Whether the scoop is collecting
        /// </summary>
        [KRPCProperty]
        public bool Active
        {
            // Reading InternalPart first makes a removed part fail before the module is touched,
            // for both reading and writing.
            get { _ = Part.InternalPart; return module.IsOn; }
            set { _ = Part.InternalPart; module.IsOn = value; }
        }

        /// <summary>
        /// Name of the collected substance, for example hydrogen
        /// </summary>
        [KRPCProperty]
        public string Substance
        {
            get { _ = Part.InternalPart; return module.Collects.Name; }
        }

        /// <summary>
        /// Current collection rate, in kilograms per second
        /// </summary>
        [KRPCProperty]
        public float CollectionRate
        {
            get
            {
                // The rate is stored in the vehicle's per-module state table, not on the module. A
                // vehicle with no scoop state table throws.
                if (!ModuleStateful<global::KSA.MagneticScoop, MagneticScoopState, EmptyStruct, EmptyStruct>.TryGetFrom(
                    Part.InternalVehicle.Parts.States, out var states))
                    throw new InvalidOperationException("The vehicle has no magnetic scoops");
                return states.GetState(module).CollectionRate;
            }
        }
    }
}
