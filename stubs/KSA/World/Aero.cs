// Stands in for the game's aerodynamic model (KSA.Aero): the mesh of a part tree and the flow
// over its surface. The flow's loads come from Newtonian impact pressure (Cp = 2 sin² of the
// angle between the flow and a face, on the faces turned into it), a plain stand-in for the
// game's flow solver.
using System;
using System.Collections.Generic;
using System.Linq;
using BepuUtilities.Memory;
using Brutal.Numerics;

namespace KSA.Aero
{
    public class Aerodynamics
    {
        public Aerodynamics (AeroMesh mesh)
        {
            Mesh = mesh;
        }

        public AeroMesh Mesh { get; }
    }

    public class AeroMesh
    {
        public AeroMesh (AeroSurface surface)
        {
            Surface = surface;
        }

        public AeroSurface Surface { get; }
    }

    /// <summary>
    /// The outer faces of a part tree, in body axes (origin at the centre of mass): ten side
    /// panels round each part's cylinder, and its two end caps less the area its neighbours cover.
    /// </summary>
    public class AeroSurface
    {
        const int Sides = 10;

        public AeroSurface (PartTree tree)
        {
            var centre = double3.Unpack (tree.ComputeInertMassPropertiesAsmb ().Props.Offset);
            foreach (var part in tree.Parts) {
                var middle = part.PositionVehicleAsmb - centre;
                double r = part.Radius, l = part.Length;
                for (int i = 0; i < Sides; i++) {
                    var normal = new double3 (0, Math.Cos (2 * Math.PI * i / Sides), Math.Sin (2 * Math.PI * i / Sides));
                    Faces.Add ((middle + r * normal, normal, 2 * r * Math.Sin (Math.PI / Sides) * l));
                }
                double above = part.TreeParent?.Radius ?? 0, below = part.TreeChildren.Select (c => (double)c.Radius).DefaultIfEmpty ().Max ();
                Faces.Add ((middle + l / 2 * double3.UnitX, double3.UnitX, Math.PI * Math.Max (r * r - above * above, 0)));
                Faces.Add ((middle - l / 2 * double3.UnitX, -double3.UnitX, Math.PI * Math.Max (r * r - below * below, 0)));
            }
        }

        internal List<(double3 Centre, double3 Normal, double Area)> Faces { get; } = new ();

        public int FaceCount => Faces.Count;
    }

    /// <summary>
    /// Per-face flow data over a surface, in a block taken from the pool.
    /// </summary>
    public class AeroSurfaceFlow
    {
        readonly AeroSurface surface;
        readonly byte[] faces;

        public AeroSurfaceFlow (AeroSurface surface, BufferPool pool)
        {
            this.surface = surface;
            faces = pool.Take (surface.FaceCount * sizeof (double) * 4);
        }

        /// <summary>
        /// Force and torque about the centre of mass, in body axes, of the air's pressure on the
        /// faces moving into it: ρ (v·n)² on each, v the face's velocity through the air (the
        /// vehicle's plus its turning), n its outward normal. Temperature and speed of sound do
        /// not enter this plain model.
        /// </summary>
        public void Compute (PhysicalAtmosphere atmosphere, double density, double temperature, double speedOfSound,
            double3 velocityBody, double3 bodyRates, out double3 forceBody, out double3 torqueBody)
        {
            forceBody = torqueBody = double3.Zero;
            foreach (var (centre, normal, area) in surface.Faces) {
                double into = double3.Dot (velocityBody + double3.Cross (bodyRates, centre), normal);
                if (into <= 0)
                    continue;
                var force = -density * into * into * area * normal;
                forceBody += force;
                torqueBody += double3.Cross (centre, force);
            }
        }
    }
}
