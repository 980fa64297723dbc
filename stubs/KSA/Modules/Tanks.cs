// Stands in for the game's tanks (storage volume, propellant use, transfers between tanks of the
// same contents while the part window is open), its fuel links between parts, and its inert-mass
// module.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// How a tank takes part in transfers between tanks of the same contents.
    /// </summary>
    public enum TankTransferMode : byte
    {
        None,
        In,
        Out
    }

    /// <summary>
    /// A tank: the container of the mole modules of its part.
    /// </summary>
    public class Tank
    {
        /// <summary>
        /// Mass moved per second and substance by a transfer, in kg/s.
        /// </summary>
        const double TransferRate = 20;

        public Tank (Part part, float storageVolume, float ratedPressure)
        {
            Part = part;
            StorageVolume = storageVolume;
            RatedPressure = ratedPressure;
        }

        internal Part Part { get; }

        /// <summary>
        /// Volume of the tank, in m³.
        /// </summary>
        public float StorageVolume { get; }

        /// <summary>
        /// Pressure the tank withstands, in Pa.
        /// </summary>
        public float RatedPressure { get; }

        /// <summary>
        /// Whether engines may draw propellant from this tank.
        /// </summary>
        public bool PropellantUseEnabled { get; set; } = true;

        public TankTransferMode TransferMode { get; set; }

        /// <summary>
        /// The fraction of the volume taken by the contents, from the given mole states.
        /// </summary>
        public float FilledFraction (ReadOnlySpan<MoleState> states)
        {
            if (!(StorageVolume > 0))
                return 0;
            double volume = 0;
            foreach (var state in states)
                if (state.Mole.Part == Part)
                    volume += state.Mass / state.Mole.SubstancePhase.Density;
            return (float)(volume / StorageVolume);
        }

        IEnumerable<Mole> Moles => Part.SubtreeModules.Get<Mole> ().ToArray ().Where (mole => mole.Part == Part);

        /// <summary>
        /// The other tanks of the tree that hold the same substances.
        /// </summary>
        IEnumerable<Tank> Peers
        {
            get {
                var contents = Moles.Select (mole => mole.SubstancePhase).ToHashSet ();
                return Part.Tree.Modules.Get<Tank> ().ToArray ().Where (tank => tank != this
                    && tank.Moles.Select (mole => mole.SubstancePhase).ToHashSet ().SetEquals (contents));
            }
        }

        /// <summary>
        /// Moves contents for a frame of dt seconds: a tank set to In fills from its peers, one set
        /// to Out empties into them. Transfers run only while the part window is open.
        /// </summary>
        [MethodImpl (MethodImplOptions.NoInlining)]
        public void UpdateTransfers (double dt)
        {
            if (TransferMode == TankTransferMode.None || !Part.IsPartWindowOpen)
                return;
            if (IsTransferBlockedOnPower () || IsTransferBlockedOnDisabledDonor ())
                return;
            foreach (var peer in Peers) {
                if (peer.TransferMode == TransferMode)
                    continue;
                var (from, to) = TransferMode == TankTransferMode.In ? (peer, this) : (this, peer);
                if (!from.PropellantUseEnabled)
                    continue;
                foreach (var source in from.Moles) {
                    var sink = to.Moles.FirstOrDefault (mole => mole.SubstancePhase == source.SubstancePhase);
                    if (sink != null)
                        source.Mass -= sink.Put (Math.Min (source.Mass, TransferRate * dt));
                }
            }
        }

        /// <summary>
        /// Whether a transfer asked for in the open part window cannot run for lack of electric
        /// power on the vehicle.
        /// </summary>
        [MethodImpl (MethodImplOptions.NoInlining)]
        public bool IsTransferBlockedOnPower ()
        {
            return Part.IsPartWindowOpen && TransferMode != TankTransferMode.None
                && !ElectricalCircuits.HasPower (Part.Tree);
        }

        /// <summary>
        /// Whether a transfer asked for in the open part window cannot run because every tank
        /// that would give has its propellant use disabled.
        /// </summary>
        [MethodImpl (MethodImplOptions.NoInlining)]
        public bool IsTransferBlockedOnDisabledDonor ()
        {
            if (!Part.IsPartWindowOpen || TransferMode == TankTransferMode.None)
                return false;
            if (TransferMode == TankTransferMode.Out)
                return !PropellantUseEnabled;
            var donors = Peers.Where (peer => peer.TransferMode != TankTransferMode.In).ToArray ();
            return donors.Length > 0 && !donors.Any (peer => peer.PropellantUseEnabled);
        }
    }

    /// <summary>
    /// The direction propellant may flow through a fuel link.
    /// </summary>
    public enum FuelLinkFlow : byte
    {
        AToB,
        BToA,
        Both
    }

    /// <summary>
    /// A link along which propellant flows between two parts.
    /// </summary>
    public class FuelLink
    {
        public FuelLink (Part partA, Part partB)
        {
            PartA = partA;
            PartB = partB;
        }

        public Part PartA { get; }

        public Part PartB { get; }

        public FuelLinkFlow Flow { get; internal set; } = FuelLinkFlow.AToB;

        public bool Enabled { get; internal set; } = true;

        /// <summary>
        /// Whether propellant may flow from a part to the other end of the link.
        /// </summary>
        internal bool Carries (Part from) =>
            Enabled && (Flow == FuelLinkFlow.Both || (from == PartA ? Flow == FuelLinkFlow.AToB : Flow == FuelLinkFlow.BToA));
    }

    /// <summary>
    /// The fuel links of a part tree: at first one from each tank to each engine next to it.
    /// </summary>
    public class FuelLinkList
    {
        readonly PartTree tree;
        readonly List<FuelLink> links = new ();

        internal FuelLinkList (PartTree tree)
        {
            this.tree = tree;
            foreach (var part in tree.Parts) {
                if (!PartModules.Own<EngineController> (part).Any ())
                    continue;
                foreach (var next in Neighbours (part))
                    if (PartModules.Own<Tank> (next).Any ())
                        links.Add (new FuelLink (next, part));
            }
        }

        static IEnumerable<Part> Neighbours (Part part)
        {
            if (part.TreeParent != null)
                yield return part.TreeParent;
            foreach (var child in part.TreeChildren)
                yield return child;
        }

        /// <summary>
        /// The links whose ends are both still in the tree.
        /// </summary>
        public List<FuelLink> Links
        {
            get {
                links.RemoveAll (link => link.PartA.Tree != tree || link.PartB.Tree != tree);
                return links;
            }
        }

        public void SetFlow (FuelLink link, FuelLinkFlow flow) => link.Flow = flow;

        public void SetEnabled (FuelLink link, bool enabled) => link.Enabled = enabled;

        /// <summary>
        /// The parts an engine part draws from: those from which propellant can reach it along
        /// the links, or every part when no link ends at it.
        /// </summary>
        internal HashSet<Part> Sources (Part engine)
        {
            var current = Links;
            if (!current.Any (link => link.PartA == engine || link.PartB == engine))
                return tree.Parts.ToArray ().ToHashSet ();
            var reached = new HashSet<Part> { engine };
            var queue = new Queue<Part> (reached);
            while (queue.Count > 0) {
                var part = queue.Dequeue ();
                foreach (var link in current) {
                    var other = link.PartA == part ? link.PartB : link.PartB == part ? link.PartA : null;
                    if (other != null && link.Carries (other) && reached.Add (other))
                        queue.Enqueue (other);
                }
            }
            return reached;
        }
    }

    /// <summary>
    /// The structural mass of a part.
    /// </summary>
    public class InertMass
    {
        readonly Part part;

        public InertMass (Part part)
        {
            this.part = part;
        }

        /// <summary>
        /// Mass and centre of mass, in the vehicle assembly frame, of the part's structure.
        /// </summary>
        public MassPropsResult MassPropertiesAsmb => new (new MassProps (part.DryMass, float3.Pack (part.PositionVehicleAsmb), default));
    }
}
