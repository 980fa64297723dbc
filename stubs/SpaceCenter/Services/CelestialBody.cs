// Stand-in for the SpaceCenter service's CelestialBody class: a body of the game, giving its
// reference frame and its orbit.
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.SpaceCenter.Services
{
    /// <summary>
    /// A body of the star system.
    /// </summary>
    [KRPCClass (Service = "SpaceCenter")]
    public class CelestialBody : Equatable<CelestialBody>, IGameObjectState
    {
        readonly global::CelestialBody body;

        internal CelestialBody (global::CelestialBody gameBody)
        {
            body = gameBody;
        }

        public override bool Equals (CelestialBody other)
        {
            return !ReferenceEquals (other, null) && body == other.body;
        }

        public override int GetHashCode ()
        {
            return body.GetHashCode ();
        }

        /// <summary>
        /// Exists while the body is one of the game's bodies.
        /// </summary>
        public GameObjectState GameObjectState {
            get { return FlightGlobals.Bodies.Contains (body) ? GameObjectState.Exists : GameObjectState.Destroyed; }
        }

        /// <summary>
        /// The frame with its origin at the centre of the body, whose axes turn with it.
        /// </summary>
        [KRPCProperty]
        public ReferenceFrame ReferenceFrame {
            get { return new ReferenceFrame (body); }
        }

        /// <summary>
        /// The orbit of the body, or null for the star.
        /// </summary>
        [KRPCProperty (Nullable = true)]
        public Orbit Orbit {
            get { return body.orbit == null ? null : new Orbit (body.orbit); }
        }
    }
}
