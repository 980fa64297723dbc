using System.Runtime.CompilerServices;
using Brutal.Numerics;
using BepuUtilities.Memory;
using KSA;
using KSA.Aero;

namespace KRPC.KSA.Utils
{
    static class AeroLoads
    {
        /// <summary>
        /// Keyed weakly by the aerodynamics object, so the cached flow and its buffer pool go away
        /// with the object that owns them.
        /// </summary>
        static readonly ConditionalWeakTable<Aerodynamics, Flow> flows = new ConditionalWeakTable<Aerodynamics, Flow>();

        static AeroSurfaceFlow GetSurfaceFlow (Vehicle vehicle)
        {
            var aerodynamics = vehicle.Parts?.AwaitAerodynamics ();
            var mesh = aerodynamics?.Mesh;
            if (mesh == null || mesh.Surface.FaceCount == 0)
                return null;
            var flow = flows.GetValue (aerodynamics, e => new Flow ());
            // Rebuild only when the mesh instance changes, and clear the old pool first so its
            // buffers are released before it is replaced.
            if (flow.Mesh != mesh) {
                flow.Pool?.Clear ();
                flow.Mesh = mesh;
                flow.Pool = new BufferPool (128 * 1024, 16);
                flow.SurfaceFlow = new AeroSurfaceFlow (mesh.Surface, flow.Pool);
            }
            return flow.SurfaceFlow;
        }

        sealed class Flow
        {
            public AeroMesh Mesh;
            public BufferPool Pool;
            public AeroSurfaceFlow SurfaceFlow;

            /// <summary>
            /// Runs once the aerodynamics key has been collected and the table entry has gone,
            /// releasing the pool's buffers.
            /// </summary>
            ~Flow ()
            {
                Pool?.Clear ();
            }
        }

        /// <summary>
        /// The aerodynamic force and torque on the vehicle in body axes, from its velocity relative
        /// to the air in body axes: from the flow over the vehicle's aerodynamic surface, or, where it
        /// has none, from the drag model, which the atmosphere, temperature and speed of sound do not change.
        /// </summary>
        public static void Compute (Vehicle vehicle, PhysicalAtmosphere atmosphere, double density, double temperature,
            double speedOfSound, double3 velocityBody, double3 bodyRates, out double3 forceBody, out double3 torqueBody)
        {
            var surfaceFlow = GetSurfaceFlow (vehicle);
            if (surfaceFlow != null) {
                surfaceFlow.Compute (atmosphere, density, temperature, speedOfSound, velocityBody, bodyRates, out forceBody, out torqueBody);
                return;
            }
            // The air flows against the velocity, at the dynamic pressure ½ρv².
            var speed = velocityBody.Length ();
            ComputeDrag (vehicle.Props, 0.5 * density * speed * speed, density, -velocityBody.NormalizeOrZero (),
                bodyRates, out forceBody, out torqueBody);
        }

        static void ComputeDrag (in VehicleProperties props, double dynamicPressure, double density,
            double3 flowDirection, double3 bodyRates,
            out double3 forceBody, out double3 torqueBody)
        {
            // The 0.1 × total surface area term keeps CdA above zero even where the body's own CdA
            // is small in that direction.
            var cdA = props.AerodynamicCdABody.ComputeCdA (-flowDirection) + 0.1 * props.TotalSurfaceArea;
            forceBody = cdA * dynamicPressure * flowDirection;
            torqueBody = double3.Cross (double3.Unpack (props.MassToGeometryAsmb), forceBody);

            var edgeSpeed = bodyRates.Length () * props.ComputeBoundingSphereRadiusAsmb ();
            const double CD_SPHERE_ISH = 0.5;
            // Rotational damping opposes the spin and grows with the square of edge speed. For
            // example, a rate of 0.5 rad/s and a radius of 4 m give an edge speed of 2 m/s.
            torqueBody += 0.1 * props.TotalSurfaceArea * CD_SPHERE_ISH * density * edgeSpeed * edgeSpeed * -bodyRates.NormalizeOrZero ();
        }
    }
}
