// Stands in for the game's staging: the sequence number of each part, the vehicle's list of
// sequences and their activation, and the delta-v budget of each sequence.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSA
{
    /// <summary>
    /// The sequence a part's modules fire in.
    /// </summary>
    public class SequenceModule
    {
        public SequenceModule (int sequence)
        {
            Sequence = sequence;
        }

        public int Sequence { get; }

        internal bool Activated { get; set; }
    }

    /// <summary>
    /// A sequence of a vehicle: the parts that fire together.
    /// </summary>
    public class Sequence
    {
        readonly PartTree tree;

        internal Sequence (PartTree tree, int number)
        {
            this.tree = tree;
            Number = number;
        }

        public int Number { get; }

        /// <summary>
        /// Whether the parts of this sequence have fired.
        /// </summary>
        public bool Activated => SequenceList.PartsOf (tree, Number).All (part => part.PrimarySequenceModule.Activated);
    }

    /// <summary>
    /// The sequences of a part tree, in firing order.
    /// </summary>
    public class SequenceList
    {
        readonly PartTree tree;
        readonly Dictionary<int, Sequence> known = new ();

        internal SequenceList (PartTree tree)
        {
            this.tree = tree;
        }

        internal static IEnumerable<Part> PartsOf (PartTree tree, int number) =>
            tree.Parts.ToArray ().Where (part => part.PrimarySequenceModule?.Sequence == number);

        public Sequence [] Sequences
        {
            get {
                var numbers = tree.Parts.ToArray ().Where (part => part.PrimarySequenceModule != null)
                    .Select (part => part.PrimarySequenceModule.Sequence).Distinct ().OrderBy (number => number);
                return numbers.Select (number => known.TryGetValue (number, out var sequence) ? sequence
                    : known [number] = new Sequence (tree, number)).ToArray ();
            }
        }

        /// <summary>
        /// Number of the next sequence to fire: of the first one not fired, or one past the last
        /// when all have fired (0 for a tree without sequences).
        /// </summary>
        public int ActiveSequence
        {
            get {
                var sequences = Sequences;
                var next = sequences.FirstOrDefault (sequence => !sequence.Activated);
                return next?.Number ?? (sequences.Length == 0 ? 0 : sequences [^1].Number + 1);
            }
        }

        /// <summary>
        /// Fires the next sequence of a vehicle: starts its engines, fires its decouplers and
        /// arms its parachutes.
        /// </summary>
        public void ActivateNextSequence (Vehicle vehicle)
        {
            if (vehicle == null || vehicle != tree.OwningVehicle)
                return;
            var next = Sequences.FirstOrDefault (sequence => !sequence.Activated);
            if (next == null)
                return;
            var parts = PartsOf (tree, next.Number).ToArray ();
            foreach (var part in parts)
                part.PrimarySequenceModule.Activated = true;
            foreach (var engine in parts.SelectMany (part => PartModules.Own<EngineController> (part)))
                engine.SetIsActive (vehicle, true);
            foreach (var deploy in parts.SelectMany (part => PartModules.Own<ParachuteDeploy> (part)))
                deploy.SetIsActive (vehicle, true);
            foreach (var decoupler in parts.SelectMany (part => PartModules.Own<Decoupler> (part)).ToArray ())
                decoupler.SetIsActive (vehicle, true);
        }
    }

    /// <summary>
    /// The delta-v budget of one sequence.
    /// </summary>
    public struct SequencePerformance
    {
        /// <summary>
        /// In m/s.
        /// </summary>
        public float DeltaV { get; internal set; }

        /// <summary>
        /// In N.
        /// </summary>
        public float Thrust { get; internal set; }

        /// <summary>
        /// In s.
        /// </summary>
        public float Isp { get; internal set; }

        /// <summary>
        /// In kg/s.
        /// </summary>
        public float MassFlowRate { get; internal set; }

        /// <summary>
        /// Propellant burned during the sequence, in kg.
        /// </summary>
        public float BurnedFuelMass { get; internal set; }

        /// <summary>
        /// Mass at the start of the sequence, in kg.
        /// </summary>
        public float WetMass { get; internal set; }
    }

    /// <summary>
    /// The delta-v budget of the sequences of a part tree: each sequence drops the parts its
    /// decouplers release, then burns what its engines, and those fired before, can reach.
    /// </summary>
    public class SequencePerformances
    {
        readonly PartTree tree;
        SequencePerformance [] performances = Array.Empty<SequencePerformance> ();
        (int, double) computedFor = (-1, double.NaN);

        internal SequencePerformances (PartTree tree)
        {
            this.tree = tree;
        }

        (int, double) Snapshot => (tree.Count, tree.Modules.Get<Mole> ().ToArray ().Sum (mole => mole.Mass));

        /// <summary>
        /// Whether the parts or their contents changed since the last computation.
        /// </summary>
        public bool IsDirty => Snapshot != computedFor;

        public void RecomputeIfDirty ()
        {
            if (IsDirty)
                RecomputeForFlight (0);
        }

        public ReadOnlySpan<SequencePerformance> PerformanceSequences => performances;

        public float TotalDeltaV => performances.Sum (performance => performance.DeltaV);

        static IEnumerable<Part> Subtree (Part part) => new [] { part }.Concat (part.TreeChildren.SelectMany (Subtree));

        /// <summary>
        /// Computes the budget at an ambient pressure, in Pa.
        /// </summary>
        public void RecomputeForFlight (float pressure)
        {
            var parts = tree.Parts.ToArray ().ToHashSet ();
            var pool = tree.Modules.Get<Mole> ().ToArray ().ToDictionary (mole => mole, mole => mole.Mass);
            var sequences = tree.SequenceList.Sequences;
            performances = new SequencePerformance [sequences.Length];
            for (int i = 0; i < sequences.Length; i++) {
                int number = sequences [i].Number;
                foreach (var decoupler in parts.Where (part => part.PrimarySequenceModule?.Sequence == number).ToArray ()
                    .SelectMany (part => PartModules.Own<Decoupler> (part)).ToArray ()) {
                    var released = decoupler.Released;
                    if (released != null)
                        parts.ExceptWith (Subtree (released));
                }
                var rockets = parts.SelectMany (part => PartModules.Own<EngineController> (part)
                        .Where (engine => engine.IsActive || part.PrimarySequenceModule?.Sequence <= number))
                    .SelectMany (engine => engine.Rockets).Distinct ().ToArray ();
                float thrust = rockets.Sum (rocket => rocket.ThrustAt (pressure));
                float flow = rockets.Sum (rocket => rocket.MassFlowMax);
                var moles = pool.Keys.Where (mole => parts.Contains (mole.Part)).ToArray ();
                double mass = parts.Sum (part => part.DryMass) + moles.Sum (mole => pool [mole]);
                double burned = 0;
                if (flow > 0) {
                    var share = new Dictionary<SubstancePhase, double> ();
                    foreach (var rocket in rockets)
                        foreach (var (phase, fraction) in rocket.Reactants)
                            share [phase] = share.GetValueOrDefault (phase) + rocket.MassFlowMax * fraction / flow;
                    burned = share.Min (entry => moles.Where (mole => mole.SubstancePhase == entry.Key).Sum (mole => pool [mole]) / entry.Value);
                    foreach (var (phase, fraction) in share) {
                        double need = burned * fraction;
                        foreach (var mole in moles.Where (mole => mole.SubstancePhase == phase)) {
                            double taken = Math.Min (need, pool [mole]);
                            pool [mole] -= taken;
                            need -= taken;
                        }
                    }
                }
                float isp = flow > 0 ? (float)(thrust / (flow * Rocket.G0)) : 0;
                performances [i] = new SequencePerformance {
                    DeltaV = burned > 0 && mass > burned ? (float)(isp * Rocket.G0 * Math.Log (mass / (mass - burned))) : 0,
                    Thrust = thrust,
                    Isp = isp,
                    MassFlowRate = flow,
                    BurnedFuelMass = (float)burned,
                    WetMass = (float)mass
                };
            }
            computedFor = Snapshot;
        }
    }
}
