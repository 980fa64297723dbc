// Stand-in for the SpaceCenter service: only the procedure a client needs to reach the bodies of
// the game, from which it gets reference frames and orbits.
using System.Collections.Generic;
using System.Linq;
using KRPC.Service.Attributes;

namespace KRPC.SpaceCenter.Services
{
    /// <summary>
    /// The game's bodies and the frames and orbits they give.
    /// </summary>
    [KRPCService]
    public static class SpaceCenter
    {
        /// <summary>
        /// The bodies of the star system, by name.
        /// </summary>
        [KRPCProperty]
        public static IDictionary<string, CelestialBody> Bodies {
            get { return FlightGlobals.Bodies.ToDictionary (body => body.bodyName, body => new CelestialBody (body)); }
        }
    }
}
