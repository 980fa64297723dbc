// Stand-in for the game's ScaledSpace and MapView: the map view draws the system shrunk by a
// scale factor about the world origin ("scaled space"), and is shown or not.
public static class ScaledSpace
{
    /// <summary>
    /// World lengths per scaled-space length.
    /// </summary>
    public static double ScaleFactor = 6000.0;

    public static Vector3d LocalToScaledSpace (Vector3d localSpace)
    {
        return localSpace / ScaleFactor;
    }
}

public static class MapView
{
    /// <summary>
    /// Whether the map view is shown instead of the flight view.
    /// </summary>
    public static bool MapIsEnabled;
}
