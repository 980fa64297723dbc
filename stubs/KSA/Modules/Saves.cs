// Stands in for the part-module half of the game's saved games: the contents of containers,
// seated kittens, battery charge, engines and thrusters switched on, tank settings, fired
// decouplers and sequences, parachutes, animations, avionics doses, power switches, scoops and
// the vehicle's mission.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace KSA
{
    static partial class SaveFile
    {
        static string Text (double x) => x.ToString ("R", CultureInfo.InvariantCulture);

        static double Number (string text) => double.Parse (text, CultureInfo.InvariantCulture);

        /// <summary>
        /// Each kind of module state: its name, how to write it per module, and how to read it
        /// back into the module at the same place in the rebuilt tree.
        /// </summary>
        static IEnumerable<(string Name, Func<PartTree, string []> Write, Action<PartTree, string []> Read)> ModuleFields
        {
            get {
                yield return Field<Mole> ("mole", m => Text (m.Mass), (m, x) => m.Mass = Number (x));
                yield return Field<IVASeat> ("seat", s => Universe.KittenRoster.Find (s.AssignedKittenHash)?.Name ?? "",
                    (s, x) => s.AssignedKittenHash = x.Length == 0 ? KeyHash.Zero : KeyHash.Of (x));
                yield return Field<Battery> ("battery", b => Text (b.StoredEnergy), (b, x) => b.StoredEnergy = (float)Number (x));
                yield return Field<EngineController> ("engine", e => e.IsActive.ToString (), (e, x) => e.IsActive = bool.Parse (x));
                yield return Field<ThrusterController> ("rcs", t => t.IsActive.ToString (), (t, x) => t.IsActive = bool.Parse (x));
                yield return Field<Tank> ("tank", t => $"{t.PropellantUseEnabled} {t.TransferMode}", (t, x) => {
                    var f = x.Split (' ');
                    t.PropellantUseEnabled = bool.Parse (f [0]);
                    t.TransferMode = Enum.Parse<TankTransferMode> (f [1]);
                });
                yield return Field<Decoupler> ("decoupler", d => d.Fired.ToString (), (d, x) => d.Fired = bool.Parse (x));
                yield return Field<Parachute> ("chute", c => c.State.ToString (), (c, x) => c.State = Enum.Parse<ChuteState> (x));
                yield return Field<KeyframeAnimationModule> ("animation", a => $"{Text (a.Progress.Position)} {Text (a.Progress.Goal)}", (a, x) => {
                    var f = x.Split (' ');
                    a.Progress = ((float)Number (f [0]), (float)Number (f [1]));
                });
                yield return Field<Avionics> ("avionics", a => Text (a.DoseGy), (a, x) => a.DoseGy = Number (x));
                yield return Field<PowerConsumer> ("consumer", c => $"{c.Mode} {c.StandbyInStorms}", (c, x) => {
                    var f = x.Split (' ');
                    c.Mode = Enum.Parse<PowerSwitchMode> (f [0]);
                    c.StandbyInStorms = bool.Parse (f [1]);
                });
                yield return Field<MagneticScoop> ("scoop", s => s.IsOn.ToString (), (s, x) => s.IsOn = bool.Parse (x));
                yield return ("mission", tree => tree.Mission is not { } m ? new string [0] : new [] { m.Destination.ToString (), m.BodyId ?? "",
                    m.Arrival.ToString (), m.Trip.ToString (), Text (m.Stay.Seconds ()), m.Custom.ToString (), Text (m.CustomLength.Seconds ()),
                    Text (m.ArrivedAt?.Seconds () ?? double.NaN), Text (m.LeftAt?.Seconds () ?? double.NaN) }, (tree, x) => {
                        if (x.Length == 9)
                            tree.Mission = new MissionPlan (Enum.Parse<MissionDestination> (x [0]), x [1].Length == 0 ? null : x [1], Enum.Parse<MissionArrival> (x [2]),
                                Enum.Parse<MissionTrip> (x [3]), new UniverseTime (Number (x [4])), bool.Parse (x [5]), new UniverseTime (Number (x [6]))) {
                                ArrivedAt = double.IsNaN (Number (x [7])) ? null : new UniverseTime (Number (x [7])),
                                LeftAt = double.IsNaN (Number (x [8])) ? null : new UniverseTime (Number (x [8]))
                            };
                    });
                yield return ("sequence", tree => tree.Parts.ToArray ().Select (p => p.PrimarySequenceModule?.Activated.ToString () ?? "").ToArray (),
                    (tree, values) => {
                        var parts = tree.Parts.ToArray ();
                        for (int i = 0; i < parts.Length && i < values.Length; i++)
                            if (parts [i].PrimarySequenceModule != null && values [i].Length > 0)
                                parts [i].PrimarySequenceModule.Activated = bool.Parse (values [i]);
                    });
            }
        }

        static (string, Func<PartTree, string []>, Action<PartTree, string []>) Field<T> (string name, Func<T, string> write, Action<T, string> read) =>
            (name, tree => tree.Modules.Get<T> ().ToArray ().Select (write).ToArray (), (tree, values) => {
                var modules = tree.Modules.Get<T> ().ToArray ();
                for (int i = 0; i < modules.Length && i < values.Length; i++)
                    read (modules [i], values [i]);
            });

        /// <summary>
        /// Writes "name=value,value;name=…" (values never hold ',' ';' or '|').
        /// </summary>
        static partial void WriteModules (Vehicle vehicle, ref string state)
        {
            state = string.Join (";", ModuleFields.Select (field => field.Name + "=" + string.Join (",", field.Write (vehicle.Parts))));
        }

        static partial void ReadModules (Vehicle vehicle, string state)
        {
            var values = state.Split (';', StringSplitOptions.RemoveEmptyEntries)
                .Select (entry => entry.Split ('=', 2)).Where (pair => pair.Length == 2)
                .ToDictionary (pair => pair [0], pair => pair [1].Split (','));
            foreach (var field in ModuleFields)
                if (values.TryGetValue (field.Name, out var items))
                    field.Read (vehicle.Parts, items);
        }
    }
}
