// Stands in for the game's substances and their storage: the substance phases (propellants, air,
// water, meals, scrubber canisters), the mole modules that hold a substance in a part, the
// per-vehicle table of their masses, and the per-vehicle table of module states.
using System;

namespace KSA
{
    /// <summary>
    /// A substance in one phase, with its density; countable supplies (meals, canisters) also
    /// have the mass of one item.
    /// </summary>
    public class SubstancePhase
    {
        public static readonly SubstancePhase LiquidOxygen = new ("LOX", 1141, propellant: true);
        public static readonly SubstancePhase Kerosene = new ("RP-1", 820, propellant: true);
        public static readonly SubstancePhase SolidPropellant = new ("Solid Propellant", 1800, propellant: true);
        public static readonly SubstancePhase Air = new ("Air", 200);
        public static readonly SubstancePhase Water = new ("Water", 1000);
        public static readonly SubstancePhase Meal = new ("Meal", 300, unitMass: 0.6);
        public static readonly SubstancePhase Canister = new ("Canister", 250, unitMass: 2.5);
        public static readonly SubstancePhase Hydrogen = new ("Hydrogen", 71);

        SubstancePhase (string name, double density, bool propellant = false, double unitMass = 0)
        {
            Name = name;
            Density = density;
            IsPropellant = propellant;
            UnitMass = unitMass;
        }

        public string Name { get; }

        /// <summary>
        /// Density when stored, in kg/m³.
        /// </summary>
        public double Density { get; }

        internal bool IsPropellant { get; }

        /// <summary>
        /// Mass of one item of a countable supply, in kg; 0 for bulk substances.
        /// </summary>
        internal double UnitMass { get; }

        /// <summary>
        /// Whole items in a mass of a countable supply.
        /// </summary>
        internal int Count (double mass) => UnitMass > 0 ? (int)Math.Floor (mass / UnitMass + 1e-9) : 0;
    }

    /// <summary>
    /// A module holding one substance in the container of its part.
    /// </summary>
    public class Mole
    {
        public Mole (Part part, SubstancePhase substancePhase, double containerVolume, double fill = 1)
        {
            Part = part;
            SubstancePhase = substancePhase;
            ContainerVolume = containerVolume;
            Mass = GetStoredMass (containerVolume) * fill;
        }

        internal Part Part { get; }

        public SubstancePhase SubstancePhase { get; }

        /// <summary>
        /// Volume of the container given to this substance, in m³.
        /// </summary>
        public double ContainerVolume { get; }

        /// <summary>
        /// The mass held now, in kg.
        /// </summary>
        internal double Mass { get; set; }

        /// <summary>
        /// The mass of this substance that fills a volume, in kg.
        /// </summary>
        public double GetStoredMass (double volume) => SubstancePhase.Density * volume;

        internal double Capacity => GetStoredMass (ContainerVolume);

        /// <summary>
        /// Takes up to a mass out, returning what was taken.
        /// </summary>
        internal double Take (double mass)
        {
            double taken = Math.Clamp (mass, 0, Mass);
            Mass -= taken;
            return taken;
        }

        /// <summary>
        /// Puts up to a mass in, returning what fitted.
        /// </summary>
        internal double Put (double mass)
        {
            double put = Math.Clamp (mass, 0, Math.Max (0, Capacity - Mass));
            Mass += put;
            return put;
        }
    }

    /// <summary>
    /// The state of a mole module: the mass it holds.
    /// </summary>
    public readonly struct MoleState
    {
        internal MoleState (Mole mole)
        {
            Mole = mole;
            Mass = mole.Mass;
        }

        internal Mole Mole { get; }

        public double Mass { get; }
    }

    /// <summary>
    /// The mole modules of a part tree and their states, in the order of the tree's modules.
    /// </summary>
    public class MoleTable
    {
        readonly PartTree tree;

        internal MoleTable (PartTree tree)
        {
            this.tree = tree;
        }

        public ReadOnlySpan<Mole> Modules => tree.Modules.Get<Mole> ();

        public ReadOnlySpan<MoleState> States
        {
            get {
                var moles = Modules;
                var states = new MoleState [moles.Length];
                for (int i = 0; i < moles.Length; i++)
                    states [i] = new MoleState (moles [i]);
                return states;
            }
        }

        public MoleState GetState (Mole mole) => new (mole);

        /// <summary>
        /// Fills every container to capacity.
        /// </summary>
        internal void Refill ()
        {
            foreach (var mole in Modules)
                mole.Mass = mole.Capacity;
        }

        /// <summary>
        /// Empties every container of propellant.
        /// </summary>
        internal void Empty ()
        {
            foreach (var mole in Modules)
                if (mole.SubstancePhase.IsPropellant)
                    mole.Mass = 0;
        }

        /// <summary>
        /// Sum of the masses held in the states that belong to a part's own moles and are of a
        /// substance, or of any substance when it is null.
        /// </summary>
        internal static double MassIn (ReadOnlySpan<MoleState> states, Part part, SubstancePhase substance)
        {
            double mass = 0;
            foreach (var state in states)
                if (state.Mole.Part == part && (substance == null || state.Mole.SubstancePhase == substance))
                    mass += state.Mass;
            return mass;
        }
    }

    /// <summary>
    /// A type argument for module tables that keep no extra data.
    /// </summary>
    public struct EmptyStruct
    {
    }

    /// <summary>
    /// The module states of a part tree, read per module type through
    /// <see cref="ModuleStateful{TModule, TState, TA, TB}"/>.
    /// </summary>
    public class ModuleStateTable
    {
        internal ModuleStateTable (PartTree tree)
        {
            Tree = tree;
        }

        internal PartTree Tree { get; }
    }

    /// <summary>
    /// A module that works out its state from the game state.
    /// </summary>
    interface IStateful<TState>
    {
        TState ComputeState ();
    }

    /// <summary>
    /// The states of the modules of one type in a part tree.
    /// </summary>
    public class ModuleStateful<TModule, TState, TA, TB>
    {
        /// <summary>
        /// The table of the module type, if the tree has any such module.
        /// </summary>
        public static bool TryGetFrom (ModuleStateTable states, out ModuleStateful<TModule, TState, TA, TB> table)
        {
            table = states != null && !states.Tree.Modules.Get<TModule> ().IsEmpty ? new () : null;
            return table != null;
        }

        public TState GetState (TModule module) => module is IStateful<TState> stateful ? stateful.ComputeState () : default;
    }
}
