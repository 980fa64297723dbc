// Stands in for the game program: its start, the main viewport with its camera, the controlled
// vehicle, the pre-render step, the screenshot capture, and the game's console commands "time"
// (prints the game time) and "speed X" (sets the simulation speed).
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Brutal.ImGuiApi.Abstractions;
using Brutal.Numerics;

namespace KSA
{
    public enum CameraMode
    {
        ORBIT,
        FREE,
        MAP,
        IVA,
        FIXED
    }

    /// <summary>
    /// A view around a followed object: azimuth and elevation in radians, and the distance in
    /// mean radii of the object.
    /// </summary>
    public class OrbitView
    {
        public double Azimuth { get; set; }
        public double Elevation { get; set; } = 0.3;
        public double DistancePower { get; set; } = 4;
    }

    public class OrbitController
    {
        public OrbitView View { get; set; } = new ();
    }

    /// <summary>
    /// The map view: its orbit view, and its scope (the distance it shows, in m).
    /// </summary>
    public class MapController
    {
        public OrbitView OrbitView { get; } = new ();
        public double Scope { get; set; } = 5e7;
    }

    /// <summary>
    /// A camera that follows an object from its viewport's orbit or map view.
    /// </summary>
    public class Camera
    {
        readonly GameViewport viewport;
        double fieldOfView = 60 * Math.PI / 180;

        internal Camera (GameViewport viewport)
        {
            this.viewport = viewport;
        }

        public IFollowable Following { get; private set; }

        /// <summary>
        /// Vertical field of view in radians.
        /// </summary>
        public double GetFieldOfView () => fieldOfView;

        /// <summary>
        /// Sets the vertical field of view in radians.
        /// </summary>
        public void SetFieldOfView (float radians) => fieldOfView = radians;

        public void SetFollow (IFollowable target, bool keepView, bool animate, bool fromPlayer) => Following = target;

        static double3 PositionOf (IFollowable target) => target switch {
            IParentBody body => body.GetPositionEcl (),
            Vehicle vehicle => vehicle.GetPositionEcl (),
            _ => double3.Zero
        };

        /// <summary>
        /// The camera's position in the ecliptic frame: away from the followed object along the
        /// view's azimuth and elevation.
        /// </summary>
        internal double3 PositionEcl
        {
            get {
                var view = viewport.Mode == CameraMode.MAP ? viewport.MapController.OrbitView : viewport.OrbitController.View;
                double distance = viewport.Mode == CameraMode.MAP ? viewport.MapController.Scope
                    : view.DistancePower * (Following?.MeanRadius ?? 1);
                var direction = new double3 (Math.Cos (view.Elevation) * Math.Cos (view.Azimuth),
                    Math.Cos (view.Elevation) * Math.Sin (view.Azimuth), Math.Sin (view.Elevation));
                return (Following == null ? double3.Zero : PositionOf (Following)) + direction * distance;
            }
        }

        /// <summary>
        /// A position relative to the camera, in ecliptic axes.
        /// </summary>
        public double3 EclToEgo (double3 positionEcl) => positionEcl - PositionEcl;

        /// <summary>
        /// Projects a camera-relative position to the viewport, in pixels from its top left; NaN
        /// behind the camera (or, when clamped, off the viewport).
        /// </summary>
        public float2 EgoToScreen (double3 ego, bool clamp)
        {
            var target = Following == null ? double3.Zero : PositionOf (Following);
            var forward = (target - PositionEcl).NormalizeOrZero ();
            if (forward == double3.Zero)
                forward = -double3.UnitX;
            var right = double3.Cross (forward, double3.UnitZ).NormalizeOrZero ();
            if (right == double3.Zero)
                right = double3.UnitY;
            var up = double3.Cross (right, forward);
            double depth = double3.Dot (ego, forward);
            if (depth <= 0)
                return new float2 (float.NaN, float.NaN);
            double focal = viewport.Size.Y / 2 / Math.Tan (fieldOfView / 2);
            var screen = new float2 ((float)(viewport.Size.X / 2 + focal * double3.Dot (ego, right) / depth),
                (float)(viewport.Size.Y / 2 - focal * double3.Dot (ego, up) / depth));
            if (clamp && (screen.X < 0 || screen.Y < 0 || screen.X > viewport.Size.X || screen.Y > viewport.Size.Y))
                return new float2 (float.NaN, float.NaN);
            return screen;
        }
    }

    public interface IGameViewport
    {
        CameraMode Mode { get; }
        void SetCameraMode (CameraMode mode);
        OrbitController OrbitController { get; }
        MapController MapController { get; }
        Camera GetCamera ();
        float2 Position { get; }
    }

    /// <summary>
    /// The game's main viewport, 1920×1080 pixels at the window's top left, in which the GUI pass
    /// draws the windows.
    /// </summary>
    class GameViewport : IGameViewport, IViewport
    {
        readonly Camera camera;

        public GameViewport ()
        {
            camera = new Camera (this);
        }

        public CameraMode Mode { get; private set; } = CameraMode.ORBIT;
        public void SetCameraMode (CameraMode mode) => Mode = mode;
        public OrbitController OrbitController { get; } = new ();
        public MapController MapController { get; } = new ();
        public Camera GetCamera () => camera;
        public float2 Position => new (0, 0);
        public float2 Size => new (1920, 1080);
    }

    /// <summary>
    /// Takes screenshots: a request is captured on the next pre-render step, as a PNG file
    /// ksa_*.png in the screenshots folder, showing each body and vehicle as the main camera sees
    /// it (a white dot on black).
    /// </summary>
    public class ScreenshotCapture
    {
        int scale;

        static string ScreenshotsFolderPath => Path.Combine (Constants.DocumentsFolderPath, "Screenshots");

        public bool IsActive { get; private set; }

        /// <summary>
        /// Requests a screenshot at a scale of the viewport's 1/16 size; the tag names the file.
        /// </summary>
        public void Request (int scale, string tag)
        {
            this.scale = scale;
            Tag = tag;
            IsActive = true;
        }

        string Tag { get; set; }

        internal void Capture ()
        {
            if (!IsActive)
                return;
            var viewport = (GameViewport)Program.MainViewport;
            int width = (int)viewport.Size.X / 16 * scale, height = (int)viewport.Size.Y / 16 * scale;
            var pixels = new byte[width * height];
            var camera = viewport.GetCamera ();
            foreach (var item in Universe.CurrentSystem?.All ?? Enumerable.Empty<Astronomical> ()) {
                var position = item is IParentBody body ? body.GetPositionEcl () : ((Vehicle)item).GetPositionEcl ();
                var screen = camera.EgoToScreen (camera.EclToEgo (position), true);
                if (float.IsNaN (screen.X))
                    continue;
                int x = (int)(screen.X / viewport.Size.X * width), y = (int)(screen.Y / viewport.Size.Y * height);
                if (x >= 0 && y >= 0 && x < width && y < height)
                    pixels[y * width + x] = 255;
            }
            Directory.CreateDirectory (ScreenshotsFolderPath);
            var name = $"ksa_{DateTime.Now:yyyyMMdd_HHmmss_fff}{(string.IsNullOrEmpty (Tag) ? "" : "_" + Tag)}.png";
            File.WriteAllBytes (Path.Combine (ScreenshotsFolderPath, name), Png (width, height, pixels));
            IsActive = false;
        }

        /// <summary>
        /// An 8-bit greyscale PNG.
        /// </summary>
        static byte[] Png (int width, int height, byte[] pixels)
        {
            var raw = new MemoryStream ();
            using (var z = new ZLibStream (raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < height; y++) {
                    z.WriteByte (0);
                    z.Write (pixels, y * width, width);
                }
            var png = new MemoryStream ();
            png.Write (new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian (header, 0, (uint)width);
            BigEndian (header, 4, (uint)height);
            header[8] = 8;
            Chunk (png, "IHDR", header);
            Chunk (png, "IDAT", raw.ToArray ());
            Chunk (png, "IEND", Array.Empty<byte> ());
            return png.ToArray ();
        }

        static void Chunk (Stream stream, string type, byte[] data)
        {
            var bytes = new byte[12 + data.Length];
            BigEndian (bytes, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++)
                bytes[4 + i] = (byte)type[i];
            data.CopyTo (bytes, 8);
            uint crc = 0xffffffff;
            for (int i = 4; i < 8 + data.Length; i++) {
                crc ^= bytes[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
            }
            BigEndian (bytes, 8 + data.Length, ~crc);
            stream.Write (bytes);
        }

        static void BigEndian (byte[] bytes, int offset, uint value)
        {
            for (int i = 0; i < 4; i++)
                bytes[offset + i] = (byte)(value >> (24 - 8 * i));
        }
    }

    /// <summary>
    /// The game program. Start makes it, with a new game; a frame is Universe.ExecuteNextVehicleSolvers,
    /// the GUI pass, then OnPreRender.
    /// </summary>
    public partial class Program
    {
        ScreenshotCapture _screenshotCapture;

        public static Program Instance { get; private set; }
        public static IGameViewport MainViewport { get; private set; }
        public static Vehicle ControlledVehicle { get; internal set; }
        public static TerminalInterface TerminalInterface { get; private set; }

        /// <summary>
        /// Whether the vehicle editor is open (no flight).
        /// </summary>
        public static bool EditorFlag { get; set; }

        /// <summary>
        /// Starts the game with a new universe.
        /// </summary>
        public static void Start ()
        {
            Instance = new Program { _screenshotCapture = new ScreenshotCapture () };
            MainViewport = new GameViewport ();
            TerminalInterface = new TerminalInterface ();
            TerminalInterface.Register ("time", (terminal, args) => {
                terminal.Print ("Game time: " + Universe.GetElapsedSeconds ().ToString (CultureInfo.InvariantCulture) + " s");
                return true;
            });
            TerminalInterface.Register ("speed", (terminal, args) => {
                if (args.Length != 2 || !double.TryParse (args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var speed)) {
                    terminal.Print ("Usage: speed X", TerminalInterfaceOutputType.Error);
                    return false;
                }
                Universe.SetSimulationSpeed (speed, true);
                terminal.Print ("Simulation speed: " + Universe.SimulationSpeed.ToString (CultureInfo.InvariantCulture));
                return true;
            });
            Universe.NewGame ();
        }

        /// <summary>
        /// The step before the frame is rendered: takes a requested screenshot.
        /// </summary>
        [MethodImpl (MethodImplOptions.NoInlining)]
        public static void OnPreRender ()
        {
            Instance?._screenshotCapture?.Capture ();
        }
    }
}
