// Stands in for the game's crew spaces: seats, habitats with their stores of meals and scrubber
// canisters, habitat zones (habitats joined directly or through open docking hatches) and the
// links between them, EVA doors, going on EVA and boarding, and carrying supplies on EVA.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSA
{
    /// <summary>
    /// A seat for a kitten.
    /// </summary>
    public class IVASeat
    {
        public IVASeat (Part part)
        {
            Part = part;
            Parent = new ModuleParent (part);
        }

        internal Part Part { get; }

        public ModuleParent Parent { get; }

        /// <summary>
        /// The kitten in the seat; zero when empty.
        /// </summary>
        public KeyHash AssignedKittenHash { get; internal set; }
    }

    /// <summary>
    /// A habitat: living volume, and storage for meals and scrubber canisters in its part's
    /// containers.
    /// </summary>
    public class Habitat
    {
        public Habitat (Part part, float habitableVolume, float storageVolume)
        {
            Part = part;
            HabitableVolume = habitableVolume;
            StorageVolume = storageVolume;
        }

        internal Part Part { get; }

        public Part FullPart => Part.FullPart;

        /// <summary>
        /// The zone the habitat was put in when the zones were last built.
        /// </summary>
        public HabitatZone Zone { get; internal set; }

        /// <summary>
        /// In m³.
        /// </summary>
        public float HabitableVolume { get; }

        /// <summary>
        /// In m³.
        /// </summary>
        public float StorageVolume { get; }

        public int CountMeals (ReadOnlySpan<MoleState> states) =>
            SubstancePhase.Meal.Count (MoleTable.MassIn (states, Part, SubstancePhase.Meal));

        public int CountCanisters (ReadOnlySpan<MoleState> states) =>
            SubstancePhase.Canister.Count (MoleTable.MassIn (states, Part, SubstancePhase.Canister));

        /// <summary>
        /// How many meals and canisters fill the storage.
        /// </summary>
        public void ComputeFullLoad (out int meals, out int canisters)
        {
            meals = SubstancePhase.Meal.Count (MoleOf (SubstancePhase.Meal)?.Capacity ?? 0);
            canisters = SubstancePhase.Canister.Count (MoleOf (SubstancePhase.Canister)?.Capacity ?? 0);
        }

        internal Mole MoleOf (SubstancePhase substance) =>
            Part.SubtreeModules.Get<Mole> ().ToArray ().FirstOrDefault (mole => mole.Part == Part && mole.SubstancePhase == substance);

        /// <summary>
        /// Moves whole items of a supply to another habitat, as many as there are and fit.
        /// </summary>
        internal static void MoveItems (Habitat from, Habitat to, SubstancePhase supply, int count)
        {
            var source = from?.MoleOf (supply);
            var sink = to?.MoleOf (supply);
            if (source == null || sink == null || count <= 0)
                return;
            int items = Math.Min (Math.Min (count, supply.Count (source.Mass)), supply.Count (sink.Capacity - sink.Mass));
            source.Mass -= sink.Put (items * supply.UnitMass);
        }

        /// <summary>
        /// Moves meals and canisters between two habitats of one zone.
        /// </summary>
        internal static void MoveSupplies (Habitat from, Habitat to, int meals, int canisters)
        {
            MoveItems (from, to, SubstancePhase.Meal, meals);
            MoveItems (from, to, SubstancePhase.Canister, canisters);
        }
    }

    /// <summary>
    /// A link from a zone to another through closed docking hatches.
    /// </summary>
    public readonly struct ZoneLink
    {
        internal ZoneLink (HabitatZone zone, DockingPort [] hatches)
        {
            Zone = zone;
            Hatches = hatches;
        }

        public HabitatZone Zone { get; }

        public IEnumerable<DockingPort> Hatches { get; }
    }

    /// <summary>
    /// The habitats that share air: those next to each other in the part tree, or joined through
    /// docked ports with open hatches.
    /// </summary>
    public class HabitatZone
    {
        readonly Habitat [] habitats;
        readonly List<ZoneLink> links = new ();

        HabitatZone (int number, Habitat [] habitats)
        {
            Number = number;
            this.habitats = habitats;
        }

        public int Number { get; }

        public Habitat Lead => habitats [0];

        public IEnumerable<Habitat> Habitats => habitats;

        public IEnumerable<Part> Parts => habitats.Select (habitat => habitat.Part).Distinct ();

        public IEnumerable<IVASeat> Seats => Parts.SelectMany (part => PartModules.Own<IVASeat> (part));

        /// <summary>
        /// The seated kittens; a kitten on EVA is the crew of its suit.
        /// </summary>
        public int CountKittens () => Seats.Count (seat => seat.AssignedKittenHash != KeyHash.Zero) + (Lead.Part.Tree.OwningVehicle is KittenEva ? 1 : 0);

        public IEnumerable<ZoneLink> Links => links;

        public ZoneLink? FindLink (HabitatZone zone)
        {
            foreach (var link in links)
                if (link.Zone == zone)
                    return link;
            return null;
        }

        public float HabitableVolume => habitats.Sum (habitat => habitat.HabitableVolume);

        public float StorageVolume => habitats.Sum (habitat => habitat.StorageVolume);

        static IEnumerable<Part> Neighbours (Part part) =>
            part.TreeParent == null ? part.TreeChildren : part.TreeChildren.Append (part.TreeParent);

        static DockingPort PortOf (Part part) => PartModules.Own<DockingPort> (part).FirstOrDefault (port => port.Docked);

        /// <summary>
        /// Groups the habitats of a tree into zones and links the zones that meet at closed
        /// hatches; sets each habitat's zone.
        /// </summary>
        internal static HabitatZone [] Build (PartTree tree)
        {
            var zones = new List<HabitatZone> ();
            var zoneOf = new Dictionary<Part, HabitatZone> ();
            foreach (var part in tree.Parts) {
                if (zoneOf.ContainsKey (part) || !PartModules.Own<Habitat> (part).Any ())
                    continue;
                var members = new List<Part> ();
                var seen = new HashSet<Part> { part };
                var queue = new Queue<Part> (seen);
                while (queue.Count > 0) {
                    var current = queue.Dequeue ();
                    if (PartModules.Own<Habitat> (current).Any ())
                        members.Add (current);
                    foreach (var next in Neighbours (current)) {
                        var port = PortOf (next);
                        bool passes = PartModules.Own<Habitat> (next).Any () || port != null && port.IsHatchOpen;
                        if (passes && seen.Add (next))
                            queue.Enqueue (next);
                    }
                }
                var zone = new HabitatZone (zones.Count, members.SelectMany (member => PartModules.Own<Habitat> (member)).ToArray ());
                zones.Add (zone);
                foreach (var member in members)
                    zoneOf [member] = zone;
            }
            foreach (var zone in zones)
                foreach (var habitat in zone.habitats)
                    habitat.Zone = zone;
            // A docked pair with a closed hatch links the zones on either side of it.
            foreach (var part in tree.Parts) {
                var port = PortOf (part);
                if (port == null || port.IsHatchOpen)
                    continue;
                var here = Neighbours (part).Append (part).Select (p => zoneOf.GetValueOrDefault (p)).FirstOrDefault (z => z != null);
                var other = port.Partner;
                var there = other == null ? null : Neighbours (other.Part).Append (other.Part).Select (p => zoneOf.GetValueOrDefault (p)).FirstOrDefault (z => z != null);
                if (here == null || there == null || here == there)
                    continue;
                int index = here.links.FindIndex (link => link.Zone == there);
                var hatches = index < 0 ? new [] { port } : here.links [index].Hatches.Append (port).Distinct ().ToArray ();
                if (index < 0)
                    here.links.Add (new ZoneLink (there, hatches));
                else
                    here.links [index] = new ZoneLink (there, hatches);
            }
            return zones.ToArray ();
        }

        /// <summary>
        /// The zone of the part a seat is in, if any.
        /// </summary>
        internal static HabitatZone Of (PartTree tree, IVASeat seat) =>
            tree.EnsureHabitatZones ().ToArray ().FirstOrDefault (zone => zone.Parts.Contains (seat.Part));
    }

    /// <summary>
    /// How two seats' zones compare.
    /// </summary>
    public enum ZoneMatch
    {
        None,
        Same,
        Disjoint
    }

    /// <summary>
    /// What came of moving a kitten to another seat.
    /// </summary>
    public enum CrewMoveResult
    {
        Domino,
        NotAboard,
        SeatTaken
    }

    /// <summary>
    /// What came of a request to go on EVA.
    /// </summary>
    public enum EvaRequest
    {
        Ok,
        NoSeat,
        NoKitten,
        NoDoor
    }

    /// <summary>
    /// Whether a kitten may go on EVA.
    /// </summary>
    public enum EvaCheck
    {
        Ok,
        Incapacitated,
        NotFitToFly,
        NoSupplies
    }

    /// <summary>
    /// Whether an EVA kitten has a hatch to board.
    /// </summary>
    public enum BoardTargetStatus
    {
        Ok,
        NoHatch,
        NoFreeSeat
    }

    /// <summary>
    /// A door kittens leave and board by.
    /// </summary>
    public class EVADoor
    {
        /// <summary>
        /// Air a suit takes from the zone, in kg.
        /// </summary>
        internal const double SuitAir = 2;

        public EVADoor (Part part)
        {
            Part = part;
        }

        internal Part Part { get; }

        /// <summary>
        /// Sends the kitten in a seat of a vehicle out on EVA through one of its doors: empties the
        /// seat, fills the suit from the zone's air and puts the kitten beside the vehicle.
        /// </summary>
        public static EvaRequest PerformEvaForSeat (Vehicle host, IVASeat seat)
        {
            if (seat == null || !host.Crew.Contains (seat))
                return EvaRequest.NoSeat;
            var kitten = Universe.KittenRoster.Find (seat.AssignedKittenHash);
            if (seat.AssignedKittenHash == KeyHash.Zero || kitten == null)
                return EvaRequest.NoKitten;
            if (host.Parts.EVADoors.Modules.IsEmpty)
                return EvaRequest.NoDoor;
            Vehicle.SetSeatCrew (seat, KeyHash.Zero, host.Id, host.HasLaunched);
            kitten.AssignedToVehicle = true;
            var eva = new KittenEva (kitten.Name, host.Orbit) { Body2Cce = host.Body2Cce };
            var zone = HabitatZone.Of (host.Parts, seat);
            double air = 0;
            foreach (var mole in zone?.Parts.SelectMany (part => PartModules.Own<Mole> (part)) ?? Enumerable.Empty<Mole> ())
                if (mole.SubstancePhase == SubstancePhase.Air)
                    air += mole.Take (SuitAir - air);
            foreach (var mole in eva.Parts.Modules.Get<Mole> ())
                if (mole.SubstancePhase == SubstancePhase.Air)
                    mole.Mass = Math.Min (mole.Capacity, air);
            host.System.Add (eva);
            return EvaRequest.Ok;
        }

        /// <summary>
        /// Seats an EVA kitten in a free seat of the vehicle of a door and takes it out of space.
        /// </summary>
        internal static bool Board (KittenEva kitten, Vehicle host, EVADoor door)
        {
            if (kitten == null || host == null || door?.Part.Tree != host.Parts)
                return false;
            var seat = host.Crew.FirstOrDefault (s => s.AssignedKittenHash == KeyHash.Zero);
            var entry = Universe.KittenRoster.Find (kitten.Id);
            if (seat == null || entry == null)
                return false;
            Vehicle.SetSeatCrew (seat, entry.NameHash, host.Id, host.HasLaunched);
            kitten.Remove ();
            return true;
        }
    }

    /// <summary>
    /// The EVA doors of a part tree.
    /// </summary>
    public class EVADoorList
    {
        readonly PartTree tree;

        internal EVADoorList (PartTree tree)
        {
            this.tree = tree;
        }

        public ReadOnlySpan<EVADoor> Modules => tree.Modules.Get<EVADoor> ();
    }

    /// <summary>
    /// Whether an EVA kitten can carry supplies to or from a habitat.
    /// </summary>
    public enum CarryCheck
    {
        Ok,
        Disabled,
        NoSpace,
        NotFitToFly,
        NoStorage,
        OutOfReach
    }

    public enum CarryDirection
    {
        Taking,
        Stowing
    }

    /// <summary>
    /// Meals and canisters to carry.
    /// </summary>
    public readonly struct CarryLoad
    {
        public CarryLoad (int meals, int canisters)
        {
            Meals = meals;
            Canisters = canisters;
        }

        public int Meals { get; }

        public int Canisters { get; }
    }

    /// <summary>
    /// Meals and canisters carried.
    /// </summary>
    public readonly struct CarriedSupplies
    {
        internal CarriedSupplies (int meals, int canisters)
        {
            Meals = meals;
            Canisters = canisters;
        }

        public int Meals { get; }

        public int Canisters { get; }
    }

    /// <summary>
    /// Supplies carried by kittens on EVA, in the habitat of their suit.
    /// </summary>
    public static class EvaCarry
    {
        /// <summary>
        /// Distance from which a kitten reaches a vehicle, in m.
        /// </summary>
        internal const double Reach = 50;

        /// <summary>
        /// The suit's habitat that holds carried supplies.
        /// </summary>
        public static Habitat FindCargo (PartTree parts) => parts.Modules.Get<Habitat> ().ToArray ().FirstOrDefault ();

        public static CarriedSupplies Count (Habitat cargo, ReadOnlySpan<MoleState> states) =>
            new (cargo.CountMeals (states), cargo.CountCanisters (states));

        /// <summary>
        /// Moves a load between a kitten's suit and a habitat.
        /// </summary>
        internal static void Apply (KittenEva kitten, Vehicle host, Habitat habitat, CarryDirection direction, CarryLoad load)
        {
            if (kitten.CheckCarry (host, habitat) != CarryCheck.Ok)
                return;
            var cargo = FindCargo (kitten.Parts);
            if (direction == CarryDirection.Taking)
                Habitat.MoveSupplies (habitat, cargo, load.Meals, load.Canisters);
            else
                Habitat.MoveSupplies (cargo, habitat, load.Meals, load.Canisters);
        }
    }
}
