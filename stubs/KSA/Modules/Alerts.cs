// Stands in for the game's gizmo renderer, Program.GizmosRenderer (lines, wire boxes and spheres
// drawn in the scene each frame, kept here as the list of what was asked to be drawn), and its
// timed on-screen alerts.
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// Draws debug shapes in camera-relative coordinates; keeps what was drawn in the frame.
    /// </summary>
    public class GizmosRenderer
    {
        public List<(double3 From, double3 To, float4 Color)> Lines { get; } = new ();

        public List<(double3 Center, double3 X, double3 Y, double3 Z, float4 Color)> Boxes { get; } = new ();

        public List<(double3 Center, float Radius, float4 Color)> Spheres { get; } = new ();

        public void DrawLine (double3 from, double3 to, float4 color) => Lines.Add ((from, to, color));

        /// <summary>
        /// A box from its centre and its three half-axes.
        /// </summary>
        public void DrawWireBox (double3 center, double3 x, double3 y, double3 z, float4 color) => Boxes.Add ((center, x, y, z, color));

        public void DrawSphere (double3 center, float radius, float4 color) => Spheres.Add ((center, radius, color));

        /// <summary>
        /// Forgets what was drawn, at the start of a frame.
        /// </summary>
        internal void Clear ()
        {
            Lines.Clear ();
            Boxes.Clear ();
            Spheres.Clear ();
        }
    }

    public partial class Program
    {
        /// <summary>
        /// The renderer of the scene's debug shapes.
        /// </summary>
        public static GizmosRenderer GizmosRenderer { get; } = new GizmosRenderer ();
    }

    /// <summary>
    /// Messages shown on screen for a while: kept until they expire by the real clock.
    /// </summary>
    public static class TimedAlert
    {
        static readonly List<(string Text, byte4 Color, bool Warning, double Until)> alerts = new ();

        static double Now => System.Environment.TickCount64 / 1000.0;

        static void Add (string text, byte4 color, bool warning, float seconds)
        {
            alerts.RemoveAll (alert => alert.Until <= Now);
            alerts.Add ((text, color, warning, Now + seconds));
        }

        /// <summary>
        /// The messages not yet expired.
        /// </summary>
        public static IEnumerable<(string Text, byte4 Color, bool Warning, double Until)> OnScreen => alerts.Where (alert => alert.Until > Now);

        public static void CreateWarning (string text, float seconds) => Add (text, default, true, seconds);

        public static void Create (string text, byte4 color, float seconds) => Add (text, color, false, seconds);
    }
}
