using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.KSA.Services {

    /// <summary>
    /// A generator on a part, linked to an engine.
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public partial class Generator : Equatable<Generator>, IGameObjectState {

        /// <summary>
        /// Equality and hashing use this wrapped generator module.
        /// </summary>
        readonly global::KSA.Generator module;

        internal Generator (Part part, global::KSA.Generator module) {
            Part = part;
            this.module = module;
        }

        /// <inheritdoc/>
        public override bool Equals (Generator other) => other is not null && module == other.module;

        /// <inheritdoc/>
        public GameObjectState GameObjectState => Part.GameObjectState;

        /// <inheritdoc/>
        public override int GetHashCode () => module.GetHashCode ();

        /// <summary>
        /// The part where the generator is attached.
        /// </summary>
        [KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// The engine the generator is linked to, or <c>null</c> if the link no longer resolves.
        /// </summary>
        [KRPCProperty (Nullable = true)]
        public Engine Engine {
            get {
                // Only engine controllers in this part's subtree are searched, matched by instance
                // id. The first match wins, and no match gives null.
                foreach (var engine in Part.InternalPart.SubtreeModules.Get<global::KSA.EngineController> ())
                    if (engine.InstanceId == module.EngineInstanceId)
                        return new Engine (Part, engine);
                return null;
            }
        }

        /// <summary>
        /// Whether the generator is active.
        /// </summary>
        [KRPCProperty]
        public bool Active => State.Active;

        /// <summary>
        /// Electrical power the generator supplies, in watts.
        /// </summary>
        internal float Power => State.Power;

        private global::KSA.GeneratorState State => ModuleStates.Of<global::KSA.Generator, global::KSA.GeneratorState> (Part.InternalVehicle, module);
    }
}
