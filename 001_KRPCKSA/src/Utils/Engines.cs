using System;
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using KSA;

namespace KRPC.KSA.Utils
{
    static class Engines
    {
        /// <summary>
        /// Standard gravity in m/s².
        /// </summary>
        public const double G0 = 9.80665;

        /// <summary>
        /// Returns (thrust magnitude, maximum mass flow) at full throttle (the 1f) for the given
        /// state, center of mass and pressure.
        /// </summary>
        static (double, double) Available (EngineController engine, in EngineControllerState state, float3 centerOfMass, float pressure)
        {
            RocketControllerData data = engine.ComputeActivePerformance (in state, centerOfMass, pressure, 1f);
            return (data.ThrustMax.Length (), data.MassFlowRateMax);
        }

        static (double, double) Firing (Vehicle vehicle, EngineController engine, float pressure)
        {
            // A vehicle without rocket state reports zero thrust and zero flow.
            if (!ModuleStateful<Rocket, RocketState, EmptyStruct, EmptyStruct>.TryGetFrom (vehicle.Parts.States, out var rockets))
                return (0, 0);
            double thrust = 0;
            double flow = 0;
            foreach (var rocket in engine.Rockets) {
                var throttle = rockets.GetState (rocket).Throttle;
                // Negated comparison skips NaN throttles as well as zero ones.
                if (!(throttle > 0))
                    continue;
                // Each rocket is computed on its own at its own throttle, then the results are
                // summed.
                var data = RocketControllerData.ComputeFromRockets ((ReadOnlySpan<Rocket>)[ rocket ], pressure, throttle);
                thrust += data.ThrustMax.Length ();
                flow += data.MassFlowRateMax;
            }
            return (thrust, flow);
        }
    }
}
