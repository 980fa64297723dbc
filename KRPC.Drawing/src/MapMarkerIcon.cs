using KRPC.Service.Attributes;

namespace KRPC.Drawing
{
    /// <summary>
    /// The icon of a <see cref="MapMarker"/>: one of the icons the game's map view uses.
    /// </summary>
    [KRPCEnum (Service = "Drawing")]
    public enum MapMarkerIcon
    {
        /// <summary>
        /// A generic marker.
        /// </summary>
        Generic,
        /// <summary>
        /// A celestial body.
        /// </summary>
        CelestialBody,
        /// <summary>
        /// An apoapsis.
        /// </summary>
        Apoapsis,
        /// <summary>
        /// A periapsis.
        /// </summary>
        Periapsis,
        /// <summary>
        /// An ascending node.
        /// </summary>
        AscendingNode,
        /// <summary>
        /// A descending node.
        /// </summary>
        DescendingNode,
        /// <summary>
        /// A maneuver node.
        /// </summary>
        ManeuverNode,
        /// <summary>
        /// An encounter with a body.
        /// </summary>
        Encounter,
        /// <summary>
        /// An escape from a body.
        /// </summary>
        Escape,
        /// <summary>
        /// An impact.
        /// </summary>
        Impact,
        /// <summary>
        /// A close approach.
        /// </summary>
        CloseApproach,
        /// <summary>
        /// An intersection.
        /// </summary>
        Intersect,
        /// <summary>
        /// A ship.
        /// </summary>
        Ship,
        /// <summary>
        /// A probe.
        /// </summary>
        Probe,
        /// <summary>
        /// A relay.
        /// </summary>
        Relay,
        /// <summary>
        /// A station.
        /// </summary>
        Station,
        /// <summary>
        /// A base.
        /// </summary>
        Base,
        /// <summary>
        /// A lander.
        /// </summary>
        Lander,
        /// <summary>
        /// A rover.
        /// </summary>
        Rover,
        /// <summary>
        /// A plane.
        /// </summary>
        Plane,
        /// <summary>
        /// A crew member on EVA.
        /// </summary>
        EVA,
        /// <summary>
        /// A flag.
        /// </summary>
        Flag,
        /// <summary>
        /// Debris.
        /// </summary>
        Debris,
        /// <summary>
        /// A space object.
        /// </summary>
        SpaceObject,
        /// <summary>
        /// Deployed science.
        /// </summary>
        DeployedScience,
        /// <summary>
        /// A launch site.
        /// </summary>
        LaunchSite,
        /// <summary>
        /// A runway.
        /// </summary>
        Runway,
        /// <summary>
        /// The space center.
        /// </summary>
        KSC
    }
}
