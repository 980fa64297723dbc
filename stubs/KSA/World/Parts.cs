// Stands in for the game's parts and part trees: templates, the stacking of parts along the
// vehicle, their modules, mass properties and ray casts.
using System;
using System.Collections.Generic;
using System.Linq;
using BepuUtilities;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// What a kind of part is: its id, name, dry mass (kg) and cylinder size (m).
    /// </summary>
    public class PartTemplate
    {
        public PartTemplate (string id, string displayName, float dryMass, float radius, float length)
        {
            Id = id;
            DisplayName = displayName;
            DryMass = dryMass;
            Radius = radius;
            Length = length;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public float DryMass { get; }
        public float Radius { get; }
        public float Length { get; }

        static readonly Dictionary<string, PartTemplate> all = new[] {
            new PartTemplate ("pod", "Command Pod", 1200, 1.2f, 2),
            new PartTemplate ("parachute", "Parachute", 100, 0.5f, 0.5f),
            new PartTemplate ("tank", "Fuel Tank", 800, 1.2f, 4),
            new PartTemplate ("engine", "Liquid Engine", 600, 1, 2),
            new PartTemplate ("decoupler", "Decoupler", 80, 1.2f, 0.3f),
            new PartTemplate ("kitten", "Kitten", 60, 0.4f, 0.9f)
        }.ToDictionary (x => x.Id);

        public static PartTemplate Find (string id) =>
            all.TryGetValue (id, out var template) ? template : throw new ArgumentException ($"No part template '{id}'");
    }

    /// <summary>
    /// The modules of a part (or of every part of a tree).
    /// </summary>
    public class ModuleList
    {
        readonly List<object> modules;

        public ModuleList (IEnumerable<object> modules)
        {
            this.modules = modules.ToList ();
        }

        public void Add (object module) => modules.Add (module);

        public ReadOnlySpan<T> Get<T> () => modules.OfType<T> ().ToArray ();

        internal IEnumerable<object> All => modules;
    }

    /// <summary>
    /// One part of a vehicle: a cylinder along the vehicle's x axis, below its tree parent.
    /// </summary>
    public partial class Part
    {
        readonly List<Part> children = new ();

        internal Part (PartTemplate template, int instanceId)
        {
            Template = template;
            InstanceId = instanceId;
            SubtreeModules = new ModuleList (Array.Empty<object> ());
        }

        public PartTemplate Template { get; }
        public int InstanceId { get; }
        public string DisplayName => Template.DisplayName;
        public float DryMass => Template.DryMass;
        public float Radius => Template.Radius;
        public float Length => Template.Length;
        public PartTree Tree { get; internal set; }
        public Part FullPart => this;
        public Part TreeParent { get; private set; }
        public IEnumerable<Part> TreeChildren => children;
        public ModuleList SubtreeModules { get; }
        public doubleQuat Asmb2VehicleAsmb => doubleQuat.Identity;
        public HighlightTint HighlightedForPicking { get; set; }

        /// <summary>
        /// Whether the part's window is open in the game's interface.
        /// </summary>
        public bool IsPartWindowOpen { get; set; }

        /// <summary>
        /// Centre of the part in the vehicle's assembly axes: the root at the origin, each child
        /// below (−x) its parent, touching it.
        /// </summary>
        public double3 PositionVehicleAsmb =>
            TreeParent == null ? double3.Zero : TreeParent.PositionVehicleAsmb - double3.UnitX * ((TreeParent.Length + Length) / 2.0);

        internal void Attach (Part child)
        {
            child.TreeParent = this;
            children.Add (child);
        }

        internal void Detach ()
        {
            TreeParent?.children.Remove (this);
            TreeParent = null;
        }

        /// <summary>
        /// Intersects a ray in camera-relative axes with the part's bounding sphere, the part
        /// placed by the assembly-to-camera matrix. Gives the entry and exit distances, the entry
        /// point and normal, and the part hit.
        /// </summary>
        public bool RayCastEgo (ref double4x4 asmb2Ego, Ray ray, ref double distance, ref double exitDistance,
            ref double3 point, ref double3 normal, ref double3 exitPoint, ref double3 exitNormal, ref Part part, ref Part fullPart)
        {
            var centre = asmb2Ego.TransformPoint (PositionVehicleAsmb);
            double radius = Math.Sqrt (Radius * Radius + Length * Length / 4.0);
            var direction = ray.Direction.Normalized ();
            var offset = ray.Origin - centre;
            double b = double3.Dot (offset, direction);
            double c = offset.LengthSquared () - radius * radius;
            double discriminant = b * b - c;
            if (discriminant < 0)
                return false;
            double root = Math.Sqrt (discriminant);
            double near = -b - root, far = -b + root;
            if (far < 0)
                return false;
            distance = Math.Max (near, 0);
            exitDistance = far;
            point = ray.Origin + direction * distance;
            normal = (point - centre).NormalizeOrZero ();
            exitPoint = ray.Origin + direction * far;
            exitNormal = (exitPoint - centre).NormalizeOrZero ();
            part = this;
            fullPart = FullPart;
            return true;
        }
    }

    /// <summary>
    /// A ray from an origin along a direction.
    /// </summary>
    public readonly struct Ray
    {
        public Ray (double3 origin, double3 direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public double3 Origin { get; }
        public double3 Direction { get; }
    }

    /// <summary>
    /// The parts of a vehicle (or of a design), root first.
    /// </summary>
    public partial class PartTree
    {
        static int nextInstanceId = 1;
        readonly List<Part> parts = new ();
        bool disposed;

        /// <summary>
        /// A tree from part template ids, each with the index of its parent in the list (−1 for
        /// the root, which comes first). The modules of each part are fitted by its template.
        /// </summary>
        public static PartTree Build (IEnumerable<(string Template, int Parent)> layout)
        {
            var tree = new PartTree ();
            foreach (var (template, parent) in layout) {
                var part = new Part (PartTemplate.Find (template), nextInstanceId++) { Tree = tree };
                if (parent >= 0)
                    tree.parts[parent].Attach (part);
                tree.parts.Add (part);
                PartModules.Equip (part);
            }
            return tree;
        }

        /// <summary>
        /// The template id and parent index of each part, as Build takes them.
        /// </summary>
        public IEnumerable<(string Template, int Parent)> Layout =>
            parts.Select (p => (p.Template.Id, p.TreeParent == null ? -1 : parts.IndexOf (p.TreeParent)));

        public Part Root => parts.Count > 0 ? parts[0] : null;
        public ReadOnlySpan<Part> Parts => parts.ToArray ();
        public int Count => disposed ? 0 : parts.Count;
        public Vehicle OwningVehicle { get; internal set; }
        public ModuleList Modules => new (parts.SelectMany (p => p.SubtreeModules.All));

        /// <summary>
        /// Moves a part and its descendants (with their modules) out of this tree into a new one.
        /// </summary>
        internal PartTree Detach (Part subtreeRoot)
        {
            var moved = parts.Where (p => IsIn (p, subtreeRoot)).ToList ();
            subtreeRoot.Detach ();
            aerodynamics = null;
            var tree = new PartTree ();
            foreach (var part in moved) {
                parts.Remove (part);
                part.Tree = tree;
                tree.parts.Add (part);
            }
            return tree;

            static bool IsIn (Part part, Part root) => part == root || (part.TreeParent != null && IsIn (part.TreeParent, root));
        }

        /// <summary>
        /// A new tree with the same parts, freshly fitted.
        /// </summary>
        public PartTree DeepCopy () => Build (Layout);

        public void Dispose ()
        {
            disposed = true;
            aerodynamics = null;
            parts.Clear ();
        }

        /// <summary>
        /// Dry mass, centre of mass and inertia of the parts (solid cylinders along x).
        /// </summary>
        public MassPropsResult ComputeInertMassPropertiesAsmb ()
        {
            double mass = 0;
            var moment = double3.Zero;
            foreach (var part in parts) {
                mass += part.DryMass;
                moment += part.PositionVehicleAsmb * part.DryMass;
            }
            var centre = mass > 0 ? moment / mass : double3.Zero;
            double xx = 0, yy = 0;
            foreach (var part in parts) {
                double m = part.DryMass, r = part.Radius, l = part.Length;
                double dx = part.PositionVehicleAsmb.X - centre.X;
                xx += m * r * r / 2;
                yy += m * (3 * r * r + l * l) / 12 + m * dx * dx;
            }
            return new MassPropsResult (new MassProps ((float)mass, float3.Pack (centre),
                new Symmetric3x3 { XX = (float)xx, YY = (float)yy, ZZ = (float)yy }));
        }

        /// <summary>
        /// The aerodynamic model of the tree, built at once here and kept until its parts change.
        /// </summary>
        public Aero.Aerodynamics AwaitAerodynamics () => aerodynamics ??= new (new Aero.AeroMesh (new Aero.AeroSurface (this)));

        Aero.Aerodynamics aerodynamics;
    }
}
