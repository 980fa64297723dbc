// Stand-in for the SpaceCenter service's Orbit class: the orbit of a body of the game.
using System.Linq;
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.SpaceCenter.Services
{
    /// <summary>
    /// An orbit about a body.
    /// </summary>
    [KRPCClass (Service = "SpaceCenter")]
    public class Orbit : Equatable<Orbit>, IGameObjectState
    {
        internal Orbit (global::Orbit orbit)
        {
            InternalOrbit = orbit;
        }

        public override bool Equals (Orbit other)
        {
            return !ReferenceEquals (other, null) && InternalOrbit == other.InternalOrbit;
        }

        public override int GetHashCode ()
        {
            return InternalOrbit.GetHashCode ();
        }

        /// <summary>
        /// The game's orbit.
        /// </summary>
        public global::Orbit InternalOrbit { get; private set; }

        /// <summary>
        /// Exists while a body of the game follows it.
        /// </summary>
        public GameObjectState GameObjectState {
            get { return FlightGlobals.Bodies.Any (body => body.orbit == InternalOrbit) ? GameObjectState.Exists : GameObjectState.Destroyed; }
        }
    }
}
