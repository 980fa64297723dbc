// Stand-in for the SpaceCenter service's ReferenceFrame class: the frame of a body of the game,
// with its origin at the body's centre and axes that turn with the body.
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.SpaceCenter.Services
{
    /// <summary>
    /// A reference frame that positions are given in.
    /// </summary>
    [KRPCClass (Service = "SpaceCenter")]
    public class ReferenceFrame : Equatable<ReferenceFrame>, IGameObjectState
    {
        readonly global::CelestialBody body;

        internal ReferenceFrame (global::CelestialBody frameBody)
        {
            body = frameBody;
        }

        public override bool Equals (ReferenceFrame other)
        {
            return !ReferenceEquals (other, null) && body == other.body;
        }

        public override int GetHashCode ()
        {
            return body.GetHashCode ();
        }

        /// <summary>
        /// Exists while its body is one of the game's bodies.
        /// </summary>
        public GameObjectState GameObjectState {
            get { return FlightGlobals.Bodies.Contains (body) ? GameObjectState.Exists : GameObjectState.Destroyed; }
        }

        /// <summary>
        /// The world-space position of a position given in this frame.
        /// </summary>
        public Vector3d PositionToWorldSpace (Vector3d position)
        {
            return body.position + body.rotation * position;
        }
    }
}
