// Stands in for the game's saved games and vehicle designs, kept as text files under the
// documents folder (Saves/*.sav, Vehicles/*.vehicle), and the built-in designs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// A saved game on disk.
    /// </summary>
    public class GameSave
    {
        public GameSave (string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }

        /// <summary>
        /// Replaces the universe with the saved one.
        /// </summary>
        public void Load () => Universe.DeserializeSave (Path);
    }

    public static class GameSaves
    {
        internal static string FolderPath => Path.Combine (Constants.DocumentsFolderPath, "Saves");

        /// <summary>
        /// The saves in the saves folder, by name.
        /// </summary>
        static LookupCollection<GameSave> Saves
        {
            get {
                var saves = new LookupCollection<GameSave> (x => x.Name);
                if (Directory.Exists (FolderPath))
                    foreach (var path in Directory.GetFiles (FolderPath, "*.sav").OrderBy (x => x, StringComparer.Ordinal))
                        saves.Add (new GameSave (Path.GetFileNameWithoutExtension (path), path));
                return saves;
            }
        }
    }

    /// <summary>
    /// A save written as plain text.
    /// </summary>
    public class UncompressedSave
    {
        UncompressedSave (string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// Saves the universe under a name; null if there is no game, or the name is not a valid
        /// file name.
        /// </summary>
        public static UncompressedSave Make (string name)
        {
            if (Universe.CurrentSystem == null || string.IsNullOrWhiteSpace (name) ||
                name.IndexOfAny (System.IO.Path.GetInvalidFileNameChars ()) >= 0)
                return null;
            Directory.CreateDirectory (GameSaves.FolderPath);
            var path = System.IO.Path.Combine (GameSaves.FolderPath, name + ".sav");
            File.WriteAllLines (path, SaveFile.Write ());
            return new UncompressedSave (path);
        }
    }

    /// <summary>
    /// The text form of a universe: one line per item, fields separated by '|'.
    /// </summary>
    static partial class SaveFile
    {
        /// <summary>
        /// The state of a vehicle's part modules as one line of text without '|' (D's half).
        /// </summary>
        static partial void WriteModules (Vehicle vehicle, ref string state);

        static partial void ReadModules (Vehicle vehicle, string state);

        static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

        static string Num (double x) => x.ToString ("R", invariant);
        static string Vec (double3 v) => $"{Num (v.X)},{Num (v.Y)},{Num (v.Z)}";
        static string Quat (doubleQuat q) => $"{Num (q.X)},{Num (q.Y)},{Num (q.Z)},{Num (q.W)}";
        static double[] Nums (string s) => s.Split (',').Select (x => double.Parse (x, invariant)).ToArray ();
        static double3 ToVec (string s) { var n = Nums (s); return new double3 (n[0], n[1], n[2]); }
        static doubleQuat ToQuat (string s) { var n = Nums (s); return new doubleQuat (n[0], n[1], n[2], n[3]); }

        internal static IEnumerable<string> Write ()
        {
            yield return $"time|{Num (Universe.GetElapsedSeconds ())}";
            yield return $"speed|{Num (Universe.SimulationSpeed)}";
            yield return $"rules|{Universe.Rules.LifeSupport}|{Universe.Rules.Radiation}";
            foreach (var k in Universe.KittenRoster.Kittens)
                yield return $"kitten|{k.Name}|{k.Kia}|{k.CauseOfDeath}|{k.Retired}|{k.MissionCount}|{Num (k.TotalMissionTime)}|" +
                    $"{k.AssignedToVehicle}|{Num (k.CurrentMissionStartTime.Seconds ())}|{Num (k.TravelledMeters.InMeters ())}|{Num (k.FastestSpeed.InMeters ())}";
            foreach (var v in Universe.CurrentSystem.All.OfType<Vehicle> ()) {
                var layout = string.Join (";", v.Parts.Layout.Select (x => $"{x.Template}:{x.Parent}"));
                string modules = "";
                WriteModules (v, ref modules);
                yield return $"{(v is KittenEva ? "eva" : "vehicle")}|{v.Id}|{v.Parent.Id}|{Vec (v.GetPositionCci ())}|" +
                    $"{Vec (v.GetVelocityCci ())}|{Quat (v.Body2Cce)}|{Vec (v.BodyRates)}|{layout}|" +
                    (v.landedCcf.HasValue ? Vec (v.landedCcf.Value) : "") + "|" + modules;
            }
            if (Program.ControlledVehicle != null)
                yield return $"controlled|{Program.ControlledVehicle.Id}";
        }

        internal static void Read (string path)
        {
            var lines = File.ReadAllLines (path).Select (x => x.Split ('|')).ToList ();
            var system = Scenario.BuildSystem ();
            var roster = new KittenRoster ();
            Vehicle controlled = null;
            foreach (var f in lines) {
                switch (f[0]) {
                case "time":
                    Universe.SetElapsedSeconds (double.Parse (f[1], invariant));
                    break;
                case "speed":
                    Universe.SetSimulationSpeed (double.Parse (f[1], invariant), false);
                    break;
                case "rules":
                    Universe.Rules = new UniverseRules { LifeSupport = bool.Parse (f[1]), Radiation = bool.Parse (f[2]) };
                    break;
                case "kitten":
                    roster.Kittens.Add (new KittenRosterEntryData (f[1]) {
                        Kia = bool.Parse (f[2]), CauseOfDeath = Enum.Parse<DeathCause> (f[3]), Retired = bool.Parse (f[4]),
                        MissionCount = int.Parse (f[5], invariant), TotalMissionTime = double.Parse (f[6], invariant),
                        AssignedToVehicle = bool.Parse (f[7]), CurrentMissionStartTime = new UniverseTime (double.Parse (f[8], invariant)),
                        TravelledMeters = new DistanceValue (double.Parse (f[9], invariant)), FastestSpeed = new DistanceValue (double.Parse (f[10], invariant))
                    });
                    break;
                case "vehicle":
                case "eva":
                    system.All.TryGet (f[2], out var parentItem);
                    var parent = (IParentBody)parentItem;
                    var now = Universe.GetElapsedTime ();
                    var orbit = Orbit.CreateFromStateCci (parent, now, ToVec (f[3]), ToVec (f[4]), default);
                    var layout = f[7].Split (';').Select (x => x.Split (':')).Select (x => (x[0], int.Parse (x[1], invariant)));
                    var vehicle = f[0] == "eva" ? new KittenEva (f[1], orbit) : new Vehicle (f[1], PartTree.Build (layout), orbit);
                    vehicle.Body2Cce = ToQuat (f[5]);
                    vehicle.BodyRates = ToVec (f[6]);
                    if (f.Length > 8 && f[8].Length > 0)
                        vehicle.landedCcf = ToVec (f[8]);
                    system.Add (vehicle);
                    if (f.Length > 9)
                        ReadModules (vehicle, f[9]);
                    break;
                case "controlled":
                    system.All.TryGet (f[1], out var item);
                    controlled = item as Vehicle;
                    break;
                }
            }
            Universe.CurrentSystem = system;
            Universe.KittenRoster = roster;
            Program.ControlledVehicle = controlled;
            Program.MainViewport?.GetCamera ().SetFollow (controlled, false, false, false);
        }
    }

    /// <summary>
    /// Data of a vehicle design: the kitten it is the EVA body of, if any.
    /// </summary>
    public class VehicleSaveData
    {
        public string Character { get; set; }
    }

    /// <summary>
    /// A vehicle design: parts by template id and parent index.
    /// </summary>
    public class VehicleSave
    {
        readonly (string Template, int Parent)[] layout;

        public VehicleSave (string id, VehicleSaveData data, IEnumerable<(string Template, int Parent)> layout)
        {
            Id = id;
            VehicleSaveData = data;
            this.layout = layout.ToArray ();
        }

        public string Id { get; }
        public VehicleSaveData VehicleSaveData { get; }

        /// <summary>
        /// Builds the design's part tree; the caller disposes of it.
        /// </summary>
        public PartTree Load (IGameViewport viewport) => PartTree.Build (layout);
    }

    /// <summary>
    /// The player's designs: files in the Vehicles folder, with lines "part TEMPLATE PARENT" and
    /// optionally "character NAME".
    /// </summary>
    public static class VehicleSaves
    {
        public static ReadOnlySpan<VehicleSave> AsSpan ()
        {
            var folder = Path.Combine (Constants.DocumentsFolderPath, "Vehicles");
            if (!Directory.Exists (folder))
                return Array.Empty<VehicleSave> ();
            var saves = new List<VehicleSave> ();
            foreach (var path in Directory.GetFiles (folder, "*.vehicle").OrderBy (x => x, StringComparer.Ordinal)) {
                var data = new VehicleSaveData ();
                var layout = new List<(string, int)> ();
                foreach (var line in File.ReadAllLines (path).Select (x => x.Split (' ', StringSplitOptions.RemoveEmptyEntries))) {
                    if (line.Length == 3 && line[0] == "part")
                        layout.Add ((line[1], int.Parse (line[2], CultureInfo.InvariantCulture)));
                    else if (line.Length == 2 && line[0] == "character")
                        data.Character = line[1];
                }
                saves.Add (new VehicleSave (Path.GetFileNameWithoutExtension (path), data, layout));
            }
            return saves.ToArray ();
        }
    }

    /// <summary>
    /// The designs that come with the game.
    /// </summary>
    public static class DefaultVehicleSaves
    {
        static readonly LookupCollection<VehicleSave> saves = Make ();

        static LookupCollection<VehicleSave> Make ()
        {
            var result = new LookupCollection<VehicleSave> (x => x.Id);
            result.Add (new VehicleSave ("Kitty", new VehicleSaveData (), Scenario.KittyLayout));
            result.Add (new VehicleSave ("Lander", new VehicleSaveData (), new[] { ("parachute", -1), ("pod", 0) }));
            result.Add (new VehicleSave ("Kitten", new VehicleSaveData { Character = "Kitten" }, new[] { ("kitten", -1) }));
            return result;
        }

        static LookupCollection<VehicleSave> Saves => saves;

        public static VehicleSave FindSave (string id) => saves.TryGet (id, out var save) ? save : null;
    }
}
