// Stand-in for the game's MapObject.ObjectType and VesselType: the kinds of thing the map shows,
// and the kinds of vessel.
public static class MapObject
{
    public enum ObjectType
    {
        Generic,
        CelestialBody,
        Apoapsis,
        Periapsis,
        AscendingNode,
        DescendingNode,
        ManeuverNode,
        PatchTransition,
        ApproachIntersect,
        Vessel,
        Site
    }
}

public enum VesselType
{
    Ship,
    Probe,
    Relay,
    Station,
    Base,
    Lander,
    Rover,
    Plane,
    EVA,
    Flag,
    Debris,
    SpaceObject,
    DeployedScienceController
}
