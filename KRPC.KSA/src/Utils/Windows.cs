using KRPC.KSA.Services;

namespace KRPC.KSA.Utils
{
    /// <summary>
    /// The windows created by clients, and draw for the graphics thread's ImGui pass. Whole windows are removed when the
    /// creating client disconnects
    /// </summary>
    public static class Windows
    {
        /// <summary>
        /// Calls Removed on each window as it leaves the collection.
        /// </summary>
        static readonly ClientObjects<Window> windows = new ClientObjects<Window> (x => x.Removed ());

        internal static int Count => windows.Count;
        internal static Window Add (Window window) => windows.Add (window);
        internal static void Remove (Window window) => windows.Remove (window);
        internal static void Clear (bool clientOnly) => windows.Clear (clientOnly);

        public static void Draw ()
        {
            // Windows are drawn in the order they were added.
            for (var i = 0; i < windows.Count; i++)
                windows[i].Draw ();
        }
    }
}
