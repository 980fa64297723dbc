using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Service.KRPC;
using KSA;
using PartLib = global::KSA.Part;
using VectorUtils = KRPC.KSA.Utils.Vectors;
using InvalidOperationException = KRPC.Service.KRPC.InvalidOperationException;

namespace KRPC.KSA.Services
{
#pragma warning disable CA1822 // Mark members as static
    /// <summary>
    /// The game itself.
    /// </summary>
    [KRPCService]
    public static class KSA
    {
        /// <summary>
        /// The vehicle that the game is controlling, or null if no vehicle is being controlled.
        /// </summary>
        /// <returns>The vehicle.</returns>
        [KRPCProperty(Nullable = true)]
        public static Vehicle? ActiveVehicle
        {
            get
            {
                // A kitten on EVA is also a controlled vehicle, but it is reported through
                // ActiveKitten, never as ActiveVehicle.
                var vehicle = Program.ControlledVehicle;
                return vehicle is null or KittenEva ? null : new(vehicle);
            }
            set
            {
                if (value is null)
                    throw new ArgumentNullException(nameof(ActiveVehicle));
                // Control is switched by making the hovered viewport follow the vehicle.
                Universe.FollowInHoveredViewport(value.InternalVehicle);
            }
        }

        /// <summary>
        /// The kitten that the game is controlling, or null if no kitten is being controlled.
        /// </summary>
        /// <returns>The kitten.</returns>
        [KRPCProperty(Nullable = true)]
        public static Kitten? ActiveKitten
        {
            get => Program.ControlledVehicle is KittenEva eva ? new(eva.Id) : null;
            set
            {
                if (value is null)
                    throw new ArgumentNullException(nameof(ActiveKitten));
                // Only kittens on EVA can be made active.
                var eva = value.Eva ?? throw new InvalidOperationException("The kitten is not on EVA");
                Universe.FollowInHoveredViewport(eva);
            }
        }

        /// <summary>
        /// The game camera.
        /// </summary>
        /// <returns>The camera.</returns>
        [KRPCProperty(Nullable = false)]
        public static Camera Camera => new();

        /// <summary>
        /// All the kittens in the game, indexed by name.
        /// </summary>
        /// <returns>The kittens.</returns>
        [KRPCProperty(Nullable = false)]
        public static IDictionary<string, Kitten> Kittens
        {
            get
            {
                if (Universe.CurrentSystem is null)
                    throw new InvalidOperationException("No game is loaded");
                Dictionary<string, Kitten> result = [];
                foreach (var kitten in Universe.KittenRoster.Kittens)
                    result[kitten.Name] = new(kitten.Name);
                return result;
            }
        }

        /// <summary>
        /// All vehicles in the game.
        /// </summary>
        /// <returns>The vehicles.</returns>
        [KRPCProperty(Nullable = false)]
        public static IList<Vehicle> Vehicles => [.. Utils.Vehicles.All.Select(vehicle => new Vehicle(vehicle))];

        /// <summary>
        /// All the bodies in the game, indexed by ID.
        /// </summary>
        /// <returns>The bodies.</returns>
        [KRPCProperty(Nullable = false)]
        public static IDictionary<string, Body> Bodies
        {
            get
            {
                Dictionary<string, Body> result = [];
                // If two bodies share an Id, the later one replaces the earlier.
                foreach (var body in Utils.Vehicles.Bodies)
                    result[body.Id] = new(body);
                return result;
            }
        }

        /// <summary>
        /// The current universal time in seconds.
        /// </summary>
        /// <returns>The time.</returns>
        [KRPCProperty]
        public static double UT => Universe.GetElapsedSeconds();

        /// <summary>
        /// Whether life support is enabled.
        /// </summary>
        /// <returns>Whether life support is enabled.</returns>
        [KRPCProperty]
        public static bool LifeSupportEnabled => Universe.Rules.LifeSupport;

        /// <summary>
        /// Whether radiation is enabled.
        /// </summary>
        /// <returns>Whether radiation is enabled.</returns>
        [KRPCProperty]
        public static bool RadiationEnabled => Universe.Rules.Radiation;

        /// <summary>
        /// The simulation speed.
        /// </summary>
        /// <returns>The speed.</returns>
        [KRPCProperty]
        public static float SimulationSpeed
        {
            get => (float)Universe.SimulationSpeed;
            set
            {
                // Written as !(value >= 0) so that NaN is rejected along with negative values.
                if (!(value >= 0))
                    throw new ArgumentOutOfRangeException(nameof(SimulationSpeed));
                // An auto warp in progress is stopped before the manual speed is set.
                if (Universe.IsAutoWarpActive)
                    Universe.AutoWarpStop(false);
                Universe.SetSimulationSpeed(value, false);
            }
        }

        /// <summary>
        /// Warps the simulation to the specified time.
        /// </summary>
        /// <param name="ut">
        /// The universal time in seconds to warp to.
        /// </param>
        [KRPCProcedure]
        public static void WarpTo(double ut)
        {
            // The gap is worked out in seconds and then added to the elapsed time that AutoWarpTo
            // takes. For example, a ut of 1000 with the current time at 400 warps 600 s ahead.
            var deltaT = ut - Universe.GetElapsedSeconds();
            // Targets at or before now, and NaN, return at once without warping.
            if (!(deltaT > 0))
                return;
            Universe.AutoWarpTo(Universe.GetElapsedTime() + deltaT, 0, false);
            WaitForWarp();
        }

        static void WaitForWarp()
        {
            // Throwing YieldException hands this check back to the server to run again on a later
            // update. The call returns only once auto warp has ended.
            if (Universe.IsAutoWarpActive) throw new YieldException<Action>(WaitForWarp);
        }

        /// <summary>
        /// All the bundled vehicle designs, indexed by file name (without the file extension).
        /// </summary>
        /// <returns>The designs.</returns>
        [KRPCProperty(Nullable = false)]
        public static IDictionary<string, VehicleDesign> VehicleDesigns
        {
            get
            {
                Dictionary<string, VehicleDesign> result = [];
                // If two designs share a name, the later one replaces the earlier.
                foreach (var design in VehicleDesign.All) result[design.Name] = design;
                return result;
            }
        }

        static Vehicle? WaitForLaunch(string id, int updates)
        {
            if (Universe.CurrentSystem.All.TryGet(id, out var astronomical) && astronomical is global::KSA.Vehicle internalVehicle)
            {
                Universe.FollowInHoveredViewport(internalVehicle);
                return new(internalVehicle);
            }
            else
            {
                if (updates >= 10)
                    throw new InvalidOperationException("The vehicle was not created");
                throw new YieldException<Func<Vehicle?>>(() => WaitForLaunch(id, updates + 1));
            }
        }

        /// <summary>
        /// Reads a non-public static property through reflection. It is looked up once, when the
        /// type is first used.
        /// </summary>
        static readonly PropertyInfo saves = typeof(GameSaves).GetProperty("Saves", BindingFlags.Static | BindingFlags.NonPublic)!;

        static GameSave? FindSave(string name)
        {
            var saves = (LookupCollection<GameSave>)KSA.saves.GetValue(null)!;
            // Null when no save has the name, so SaveExists and Load do not have to catch
            // anything.
            return saves.TryGet(name, out var save) ? save : null;
        }

        /// <summary>
        /// Whether a save exists with the given name.
        /// </summary>
        /// <param name="name">
        /// The name of the save.
        /// </param>
        /// <returns>
        /// Whether it exists.
        /// </returns>
        [KRPCProcedure]
        public static bool SaveExists(string name)
        {
            return FindSave(name) != null;
        }

        /// <summary>
        /// Save the game to the specified file, overwriting any existing save file with the same name.
        /// </summary>
        /// <param name="name">
        /// The name of the save.
        /// </param>
        [KRPCProcedure]
        public static void Save(string name)
        {
            // A null result from Make is taken as a failed write.
            if (UncompressedSave.Make(name) == null)
                throw new InvalidOperationException($"Failed to write save '{name}'");
        }

        /// <summary>
        /// Load an existing save file.
        /// </summary>
        /// <param name="name">
        /// The name of the save.
        /// </param>
        [KRPCProcedure]
        public static void Load(string name)
        {
            var save = FindSave(name) ?? throw new ArgumentException($"Save '{name}' not found");
            bool loaded = false;
            Exception? error = null;
            // The load runs after the current frame, not inside this call. Its outcome comes back
            // only through the captured flags.
            AfterFrame.Enqueue(() =>
            {
                try
                {
                    save.Load();
                }
                catch (Exception e)
                {
                    // The exception is kept so it can be reported to the caller, not thrown inside
                    // the frame callback.
                    error = e;
                }
                // Set after the try block so that a failed load also ends the wait.
                loaded = true;
            });
            WaitForLoad(() => loaded, () => error);
        }

        /// <summary>
        /// Yields until the queued load has run, then turns a captured exception into an
        /// InvalidOperationException carrying its message.
        /// </summary>
        static void WaitForLoad(Func<bool> loaded, Func<Exception?> error)
        {
            if (!loaded())
                throw new YieldException<Action>(() => WaitForLoad(loaded, error));
            if (error() != null)
                throw new InvalidOperationException($"Failed to load save: {error().Message}");
        }

        /// <summary>
        /// Shows a message in the lower right corner of the game window.
        /// </summary>
        /// <param name="text">
        /// The text of the message.
        /// </param>
        /// <param name="duration">
        /// The duration of the message in seconds.
        /// </param>
        /// <param name="warning">
        /// Whether the message is a warning, rendered in a different colour.
        /// </param>
        [KRPCProcedure]
        public static void ShowMessage(string text, float duration = 5f, bool warning = false)
        {
            ArgumentNullException.ThrowIfNull(text);
            if (warning)
                TimedAlert.CreateWarning(text, duration);
            else
                TimedAlert.Create(text, Brutal.Numerics.Color.White.AsByte4, duration);
        }

        static readonly FieldInfo screenshotCapture = typeof(Program).GetField(
            "_screenshotCapture", BindingFlags.Instance | BindingFlags.NonPublic)!;

        static readonly PropertyInfo screenshotsFolder = typeof(ScreenshotCapture).GetProperty(
            "ScreenshotsFolderPath", BindingFlags.Static | BindingFlags.NonPublic)!;

        /// <summary>
        /// A file counts as complete only when its last bytes equal this sequence exactly.
        /// </summary>
        static readonly byte[] pngEnd = [0, 0, 0, 0, 73, 69, 78, 68, 174, 66, 96, 130];

        /// <summary>
        /// Take a screenshot. Returns the path on the game client's computer of the
        /// screenshot.
        /// </summary>
        /// <param name="scale">
        /// The size of the screenshot relative to the game window size. Must be between 1 and 8.
        /// </param>
        /// <param name="ui">
        /// Whether to include the in-game UI.
        /// </param>
        /// <returns>
        /// The screenshot file path on the game client.
        /// </returns>
        [KRPCProcedure(Nullable = false)]
        public static string TakeScreenshot(int scale = 1, bool ui = false)
        {
            // Accepts 1 through 8 inclusive.
            if (scale is < 1 or > 8)
                throw new ArgumentOutOfRangeException(nameof(scale));

            // Reads the game's private capture object through reflection. Null means the game
            // cannot take a screenshot yet.
            var capture = (ScreenshotCapture?)screenshotCapture.GetValue(Program.Instance)
                ?? throw new InvalidOperationException("The game is not ready to take a screenshot");
            if (capture.IsActive)
                throw new InvalidOperationException("A screenshot is already being taken");
            if (Program.EditorFlag)
                throw new InvalidOperationException("Screenshots are not available in the vehicle editor");

            var folder = (string)screenshotsFolder.GetValue(null)!;
            // Files stamped from one second before the request onward, and not already there before
            // it, count as the new screenshot.
            var start = DateTime.Now.AddSeconds(-1);
            var existing = Directory.Exists(folder) ? Directory.GetFiles(folder, "ksa_*.png") : [];
            capture.Request(scale, ui ? "ui" : string.Empty);

            var timer = Stopwatch.StartNew();
            return WaitForScreenshot(capture, folder, start, existing, timer);
        }

        static string WaitForScreenshot(ScreenshotCapture capture, string folder, DateTime start, string[] existing, Stopwatch timer)
        {
            // The folder is scanned only after the capture has finished and the folder exists.
            if (!capture.IsActive && Directory.Exists(folder))
            {
                // The first new and complete file found is returned. If several qualify, which one
                // is returned depends on the order the files are listed in.
                foreach (var path in Directory.EnumerateFiles(folder, "ksa_*.png"))
                {
                    // The completeness check keeps a file that is still being written from being
                    // returned.
                    if (File.GetLastWriteTime(path) >= start && !existing.Contains(path) && IsCompletePng(path))
                        return path;
                }
            }

            // Polling continues on later updates and gives up after 60 seconds.
            if (timer.Elapsed.TotalSeconds > 60)
                throw new InvalidOperationException("The screenshot was not saved");
            throw new YieldException<Func<string>>(() => WaitForScreenshot(capture, folder, start, existing, timer));
        }

        static bool IsCompletePng(string path)
        {
            try
            {
                using FileStream stream = File.OpenRead(path);
                // A file shorter than the end sequence cannot be complete.
                if (stream.Length < pngEnd.Length)
                    return false;
                // Only the end of the file is read, whatever its size.
                stream.Seek(-pngEnd.Length, SeekOrigin.End);
                var tail = new byte[pngEnd.Length];
                return stream.Read(tail, 0, tail.Length) == tail.Length && tail.AsSpan().SequenceEqual(pngEnd);
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Cast a ray along the specified direction (in the specified reference frame), starting from
        /// the specified position (in the specified reference frame).
        /// Returns the distance to where the ray hit something, or positive infinity if it didn't hit anything.
        /// </summary>
        /// <param name="position">
        /// The position to start the ray from.
        /// </param>
        /// <param name="direction">
        /// The direction to cast the ray in.
        /// </param>
        /// <param name="referenceFrame">
        /// The reference frame to cast the ray in.
        /// </param>
        /// <returns>
        /// The distance to where the ray hit something, or positive infinity if it didn't hit anything.
        /// </returns>
        [KRPCProcedure]
        public static double RaycastDistance(
            Tuple<double, double, double> position,
            Tuple<double, double, double> direction,
            ReferenceFrame referenceFrame)
        {
            Raycast(position, direction, referenceFrame, out var distance);
            return distance;
        }

        /// <summary>
        /// Cast a ray along the specified direction (in the specified reference frame), starting from
        /// the specified position (in the specified reference frame).
        /// Returns the part that the ray hit, or `null` if it didn't hit anything.
        /// </summary>
        /// <param name="position">
        /// The position to start the ray from.
        /// </param>
        /// <param name="direction">
        /// The direction to cast the ray in.
        /// </param>
        /// <param name="referenceFrame">
        /// The reference frame to cast the ray in.
        /// </param>
        /// <returns>
        /// The part that the ray hit, or `null` if it didn't hit anything.
        /// </returns>
        [KRPCProcedure(Nullable = true)]
        public static Part? RaycastPart(
            Tuple<double, double, double> position,
            Tuple<double, double, double> direction,
            ReferenceFrame referenceFrame)
        {
            var result = Raycast(position, direction, referenceFrame, out _);
            return result is null ? null : new(result);
        }

        /// <summary>
        /// Tests every part of every vehicle and keeps the nearest hit. Distance is positive
        /// infinity and the part is null when nothing is hit.
        /// </summary>
        static PartLib? Raycast(
            Tuple<double, double, double> position,
            Tuple<double, double, double> direction,
            ReferenceFrame referenceFrame,
            out double distance)
        {
            if (referenceFrame is null)
                throw new ArgumentNullException(nameof(referenceFrame));

            // Transform direction to ecliptic space
            double3 dir = referenceFrame.DirectionToEcl(direction.ToVector());
            // Checked after the conversion, so only a direction that is zero in ecliptic space is
            // rejected.
            if (dir.LengthSquared() == 0)
                throw new ArgumentException("The direction is zero");

            // Transform position to ecliptic space
            double3 pos = referenceFrame.PositionToEcl(position.ToVector());

            // The ray starts at the origin because each vehicle's matrix below is built from its
            // position relative to pos. The test therefore runs in a space centred on the ray's
            // start.
            Ray ray = new(double3.Zero, dir);
            distance = double.PositiveInfinity;
            PartLib? closest = null;
            // Scratch values required by RayCastEgo. Only partDistance is read afterwards.
            double partDistance = 0, exitDistance = 0;
            double3 point = default, normal = default, exitPoint = default, exitNormal = default;
            PartLib? hitPart = null, fullPart = null;
            foreach (var vehicle in Utils.Vehicles.All)
            {
                var parts = vehicle.Parts;
                // Vehicles with no parts are skipped.
                if (parts == null) continue;
                var data = parts.Parts;
                double4x4 matrix = vehicle.GetMatrixAsmb2Ego(vehicle.GetPositionEcl() - pos);
                for (int i = 0; i < data.Length; ++i)
                {
                    if (data[i].RayCastEgo(ref matrix, ray, ref partDistance, ref exitDistance,
                        ref point, ref normal,
                        ref exitPoint, ref exitNormal,
                        ref hitPart, ref fullPart)
                        && partDistance < distance)
                    {
                        distance = partDistance;
                        closest = data[i];
                    }
                }
            }

            return closest;
        }

        /// <summary>
        /// Convert a position in one reference frame, to a position in another reference frame.
        /// </summary>
        /// <param name="position">
        /// The position to convert.
        /// </param>
        /// <param name="from">
        /// The initial reference frame.
        /// </param>
        /// <param name="to">
        /// The target reference frame
        /// </param>
        /// <returns>
        /// The converted position.
        /// </returns>
        [KRPCProcedure]
        public static Tuple<double, double, double> TransformPosition(
            Tuple<double, double, double> position,
            ReferenceFrame from,
            ReferenceFrame to)
        {
            var pos = position.ToVector();
            // Both conversions go through ecliptic space, so any pair of frames can be combined.
            var result = to.PositionFromEcl(from.PositionToEcl(pos));
            return result.ToTuple();
        }

        /// <summary>
        /// Convert a direction in one reference frame, to a direction in another reference frame.
        /// </summary>
        /// <param name="direction">
        /// The direction to convert.
        /// </param>
        /// <param name="from">
        /// The initial reference frame.
        /// </param>
        /// <param name="to">
        /// The target reference frame
        /// </param>
        /// <returns>
        /// The converted direction.
        /// </returns>
        [KRPCProcedure]
        public static Tuple<double, double, double> TransformDirection(
            Tuple<double, double, double> direction,
            ReferenceFrame from,
            ReferenceFrame to)
        {
            var dir = direction.ToVector();
            var result = to.DirectionFromEcl(from.DirectionToEcl(dir));
            return result.ToTuple();
        }

        /// <summary>
        /// Convert a rotation in one reference frame, to a rotation in another reference frame.
        /// </summary>
        /// <param name="rotation">
        /// The rotation to convert.
        /// </param>
        /// <param name="from">
        /// The initial reference frame.
        /// </param>
        /// <param name="to">
        /// The target reference frame
        /// </param>
        /// <returns>
        /// The converted rotation.
        /// </returns>
        [KRPCProcedure]
        public static Tuple<double, double, double, double> TransformRotation(
            Tuple<double, double, double, double> rotation,
            ReferenceFrame from,
            ReferenceFrame to)
        {
            var rot = rotation.ToRotation();
            var result = to.RotationFromEcl(from.RotationToEcl(rot));
            return result.ToTuple();
        }

        /// <summary>
        /// Convert a velocity in one reference frame, to a velocity in another reference frame.
        /// </summary>
        /// <param name="position">
        /// The position of the object at which the velocity is observed.
        /// </param>
        /// <param name="velocity">
        /// The velocity to convert.
        /// </param>
        /// <param name="from">
        /// The initial reference frame.
        /// </param>
        /// <param name="to">
        /// The target reference frame
        /// </param>
        /// <returns>
        /// The converted velocity.
        /// </returns>
        [KRPCProcedure]
        public static Tuple<double, double, double> TransformVelocity(
            Tuple<double, double, double> position,
            Tuple<double, double, double> velocity,
            ReferenceFrame from,
            ReferenceFrame to)
        {
            var pos = position.ToVector();
            // The velocity conversions take a position as well. The same ecliptic position is
            // passed to both, so they describe the same point.
            var posEcl = from.PositionToEcl(pos);
            var vel = velocity.ToVector();
            var velEcl = from.VelocityToEcl(posEcl, vel);
            var result = to.VelocityFromEcl(posEcl, velEcl);
            return result.ToTuple();
        }
    }
#pragma warning restore CA1822
}
