// Stand-in for the enumerations of the Unity engine that the callers use: only the values they
// name (and None for the flags).
namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere
    }

    public enum TextAnchor
    {
        LowerCenter
    }

    /// <summary>
    /// Stretch maps a line's texture once along the whole line; RepeatPerSegment once onto each
    /// segment.
    /// </summary>
    public enum LineTextureMode
    {
        Stretch,
        RepeatPerSegment
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Point
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    [System.Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }
}
