using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services;

/// <summary>
/// Windows drawn over what KSA shows.
/// </summary>
[KRPCClass(Service = "KSA")]
public sealed class UI
{
    /// <summary>
    /// The class is never instantiated. All members are static.
    /// </summary>
    private UI()
    {
    }

    /// <summary>
    /// Create a window.
    /// </summary>
    [KRPCMethod]
    public static Window AddWindow(string title, bool visible = true)
    {
        // New windows step diagonally by 30 px and wrap every 10. A count of 0 gives 40, 9 gives
        // 310, and 10 gives 40 again.
        var offset = (float)(40 + 30 * (Windows.Count % 10));
        return Windows.Add(new Window(title, new float2(offset, offset), visible));
    }

    /// <summary>
    /// Remove all windows.
    /// </summary>
    /// <param name="clientOnly"><see langword="true"/> to remove only those belonging to this client.</param>
    [KRPCMethod]
    public static void Clear(bool clientOnly = false) => Windows.Clear(clientOnly);
}
