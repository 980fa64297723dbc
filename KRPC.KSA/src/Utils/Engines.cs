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

        /// <summary>
        /// The engine's state in the vehicle's per-module state table; the default state when the
        /// vehicle has no table for engines.
        /// </summary>
        public static EngineControllerState State (Vehicle vehicle, EngineController engine)
        {
            return ModuleStateful<EngineController, EngineControllerState, EmptyStruct, EmptyStruct>.TryGetFrom (vehicle.Parts.States, out var states) ? states.GetState (engine) : default;
        }

        /// <summary>
        /// Returns (thrust, mass flow) of the engine: what it can deliver when
        /// <paramref name="available"/> is set, otherwise what it delivers now. The pressure
        /// defaults to the vehicle's ambient pressure.
        /// </summary>
        public static (double thrust, double massFlow) Performance (Vehicle vehicle, EngineController engine, bool available, float? pressure = null)
        {
            var ambient = pressure ?? vehicle.PhysicsEnvironment.AtmosphericPressure;
            return available ? Available (engine, State (vehicle, engine), vehicle.TotalMassPropsAsmb.Offset, ambient) : Firing (vehicle, engine, ambient);
        }

        /// <summary>
        /// Sums the performance of every engine of the vehicle.
        /// </summary>
        public static (double thrust, double massFlow) Performance (Vehicle vehicle, bool available)
        {
            double thrust = 0, flow = 0;
            foreach (var engine in vehicle.Parts.Modules.Get<EngineController> ()) {
                var (engineThrust, engineFlow) = Performance (vehicle, engine, available);
                thrust += engineThrust;
                flow += engineFlow;
            }
            return (thrust, flow);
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
