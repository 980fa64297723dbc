using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services {

    /// <summary>
    /// An engine or thruster on a vehicle. Obtained from the <see cref="Part.Engine"/>
    /// of a part that carries one.
    ///
    /// Covers both liquid engines and solid rocket motors.
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public partial class Engine : Equatable<Engine>, IGameObjectState {

        /// <summary>
        /// Equality and hashing use this wrapped controller, so two Engine objects built separately
        /// for the same controller compare equal.
        /// </summary>
        readonly EngineController engine;

        internal Engine (Part part, EngineController engine) {
            Part = part;
            this.engine = engine;
        }

        /// <inheritdoc/>
        public override bool Equals (Engine other) => other is not null && engine == other.engine;

        /// <inheritdoc/>
        public GameObjectState GameObjectState => Part.GameObjectState;

        /// <inheritdoc/>
        public override int GetHashCode () => engine.GetHashCode ();

        /// <summary>
        /// The part this engine belongs to.
        /// </summary>
        [KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// The gimbals that deflect this engine's nozzles to steer it.
        /// </summary>
        [KRPCProperty]
        public IList<Gimbal> Gimbals {
            get {
                // Read only for its side effect, so any failure in reaching the part surfaces
                // before engine data is used; the value is discarded.
                _ = Part.InternalPart;
                // A gimbal is included only when one of its nozzles belongs to this engine's
                // controller; an engine with no such gimbal gets an empty list.
                return Part.Gimbals.Where (gimbal => gimbal.Steers (engine)).ToList ();
            }
        }

        /// <summary>
        /// Whether the engine is active.
        ///
        /// Setting this property waits, up to a short timeout, until the engine reports
        /// the requested state.
        /// </summary>
        [KRPCProperty]
        public bool Active {
            get {
                _ = Part.InternalPart;
                return engine.IsActive;
            }
            set {
                // The setter blocks until IsActive reads back the requested value, or until the
                // wait's limit runs out, so a read right after setting normally sees the new
                // state.
                engine.SetIsActive (Part.InternalVehicle, value);
                Waits.Until (() => engine.IsActive == value, 10);
            }
        }

        /// <summary>
        /// The minimum throttle setting of the engine.
        /// </summary>
        [KRPCProperty]
        public float MinimumThrottle {
            get {
                _ = Part.InternalPart;
                return engine.MinimumThrottle;
            }
        }

        /// <summary>
        /// Names of the propellants this engine draws on.
        ///
        /// Engines that draw propellant from more than one tank type report each of them.
        /// </summary>
        [KRPCProperty]
        public IList<string> Propellants {
            get {
                _ = Part.InternalPart;
                var names = new List<string> ();
                // Names are deduplicated in first-seen order, so a propellant shared by several
                // rockets or cores appears once. An engine with no rockets gives an empty list.
                foreach (var rocket in engine.Rockets)
                    foreach (var core in rocket.Cores)
                        foreach (var phase in core.Reaction.ReactantPhases)
                            if (!names.Contains (phase.Name))
                                names.Add (phase.Name);
                return names;
            }
        }

        /// <summary>
        /// Whether the engine has propellant available to run.
        /// </summary>
        [KRPCProperty]
        public bool HasPropellant => Engines.State (Part.InternalVehicle, engine).IsPropellantAvailable;

        /// <summary>
        /// Current thrust, in newtons.
        /// </summary>
        [KRPCProperty]
        public float Thrust => (float)Engines.Performance (Part.InternalVehicle, engine, false).Item1;

        /// <summary>
        /// Thrust the engine can deliver at its current throttle setting, in newtons.
        /// </summary>
        [KRPCProperty]
        public float AvailableThrust => (float)Engines.Performance (Part.InternalVehicle, engine, true).Item1;

        /// <summary>
        /// Thrust at its current throttle setting the engine could deliver at the given
        /// ambient pressure, in newtons.
        /// </summary>
        [KRPCMethod]
        public float AvailableThrustAt (float pressure) => (float)PerformanceAt (pressure).Item1;

        (double, double) PerformanceAt (float pressure) => Engines.Performance (Part.InternalVehicle, engine, true, pressure);

        /// <summary>
        /// Effective exhaust velocity at the given ambient pressure divided by standard gravity,
        /// in seconds.
        /// </summary>
        [KRPCMethod]
        public float SpecificImpulseAt (float pressure) {
            var (thrust, massFlow) = PerformanceAt (pressure);
            // Isp = thrust / (mass flow × 9.80665). For example,
            // 2000 N at 0.5 kg/s gives about 407.9 s. A flow of zero or less returns 0 instead of
            // dividing by zero.
            return (float)(massFlow > 0 ? thrust / (massFlow * Engines.G0) : 0);
        }

        /// <summary>
        /// Thrust the engine produces at full throttle at the current ambient pressure,
        /// in newtons.
        /// </summary>
        [KRPCProperty]
        public float MaxThrust {
            get {
                var vehicle = Part.InternalVehicle;
                // Full throttle (1) at the vehicle's present ambient pressure, so the result
                // changes with altitude.
                var data = RocketControllerData.ComputeFromRockets (
                    engine.Rockets,
                    vehicle.PhysicsEnvironment.AtmosphericPressure,
                    1f);
                // ThrustMax is a vector; only its magnitude is reported.
                return data.ThrustMax.Length ();
            }
        }

        /// <summary>
        /// Thrust the engine produces at full throttle in a vacuum, in newtons.
        /// </summary>
        [KRPCProperty]
        public float MaxVacuumThrust {
            get {
                _ = Part.InternalPart;
                // Pressure 0 stands for vacuum, and throttle 1 for full throttle.
                var data = RocketControllerData.ComputeFromRockets (engine.Rockets, 0, 1);
                return data.ThrustMax.Length ();
            }
        }

        /// <summary>
        /// Whether the engine is a solid rocket motor.
        /// </summary>
        [KRPCProperty]
        public bool Solid {
            get {
                _ = Part.InternalPart;
                return engine.Rockets.Any (rocket => rocket is SolidRocket);
            }
        }

        /// <summary>
        /// Mass of propellant grain remaining in the motor, in kilograms.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">if the engine is not a solid rocket motor.</exception>
        [KRPCProperty]
        public float GrainMass {
            get {
                // Checked first, so a liquid engine throws before any mole states are read.
                if (!Solid)
                    throw new System.InvalidOperationException ("The engine is not a solid rocket motor");
                var states = Part.InternalVehicle.Parts.Moles.States;
                float mass = 0;
                // Grain is summed over every solid rocket in the engine; liquid rockets in the
                // same engine add nothing.
                foreach (var rocket in engine.Rockets.OfType<SolidRocket> ())
                    mass += rocket.Motor.ComputeGrainMass (states);
                return mass;
            }
        }

        /// <summary>
        /// Effective exhaust velocity divided by standard gravity, in seconds.
        /// The engine's current performance at its set throttle setting at current
        /// ambient pressure.
        /// </summary>
        [KRPCProperty]
        public float SpecificImpulse {
            get {
                // Uses the same performance call as AvailableThrust, not Thrust, so the result
                // reflects the set throttle even when the engine is not currently producing
                // thrust.
                var (thrust, massFlow) = Engines.Performance (Part.InternalVehicle, engine, true);
                return (float)(massFlow > 0 ? thrust / (massFlow * Engines.G0) : 0);
            }
        }
    }
}
