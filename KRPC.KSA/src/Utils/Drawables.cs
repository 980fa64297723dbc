using System;
using Brutal.ImGuiApi;
using KRPC.KSA.Services;

namespace KRPC.KSA.Utils
{
    /// <summary>
    /// The drawables created by clients, and draw for the game's gizmos and ImGui overlay passes. Whole drawables are removed when
    /// the creating client disconnects
    /// </summary>
    public static class Drawables
    {
        /// <summary>
        /// Calls Removed on each drawable as it leaves, whether it is removed explicitly, cleared
        /// or dropped on disconnect.
        /// </summary>
        static readonly ClientObjects<Drawable> objects = new ClientObjects<Drawable> (x => x.Removed ());

        internal static T Add<T> (T obj) where T : Drawable => objects.Add (obj);
        internal static void Remove (Drawable obj) => objects.Remove (obj);
        internal static void Clear (bool clientOnly) => objects.Clear (clientOnly);

        /// <summary>
        /// The whole pass is skipped while there is no camera or no gizmos renderer.
        /// </summary>
        public static void DrawGizmos ()
        {
            var camera = global::KSA.Program.MainViewport?.GetCamera ();
            var gizmos = global::KSA.Program.GizmosRenderer;
            if (camera == null || gizmos == null)
                return;
            // Indexed loop with Count re-read each time, so it follows the current list.
            for (var i = 0; i < objects.Count; i++) {
                var obj = objects[i];
                if (obj.Visible)
                    Draw (() => obj.DrawGizmos (gizmos, camera));
            }
        }

        public static void DrawOverlay ()
        {
            var viewport = global::KSA.Program.MainViewport;
            var camera = viewport?.GetCamera ();
            if (camera == null)
                return;
            // Uses the main viewport's background draw list, so the overlay draws behind all ImGui
            // windows.
            var drawList = ImGui.GetBackgroundDrawList (ImGui.GetMainViewport ());
            for (var i = 0; i < objects.Count; i++) {
                var obj = objects[i];
                if (obj.Visible)
                    Draw (() => obj.DrawOverlay (drawList, camera, viewport.Position));
            }
        }

        /// <summary>
        /// Exceptions are swallowed without logging.
        /// </summary>
        static void Draw (Action draw)
        {
            try {
                draw ();
            } catch (Exception) {
                // One drawable's bad data mustn't be able to prevent the rest from drawing
            }
        }
    }
}
