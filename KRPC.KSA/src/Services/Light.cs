using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Light source of a part
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public class Light : Equatable<Light>, IGameObjectState
    {
        readonly LightModule module;

        internal Light (Part part, LightModule module)
        {
            Part = part;
            this.module = module;
        }

        /// <summary>
        /// Identity is the module reference, so two wrappers of the same module compare equal.
        /// </summary>
        public override bool Equals (Light other) => other != null && module == other.module;

        public GameObjectState GameObjectState => Part.GameObjectState;

        public override int GetHashCode () => module.GetHashCode();

        /// <summary>
        /// Part the light source is on
        /// </summary>
        [KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// Whether the light is active
        /// </summary>
        [KRPCProperty]
        public bool Active
        {
            // Reading InternalPart first makes a removed part fail before the module is read.
            get { _ = Part.InternalPart; return module.IsActive; }
        }
    }
}
