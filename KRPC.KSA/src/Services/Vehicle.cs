using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.KSA.Utils;
using Brutal.Numerics;
using BepuUtilities;
using KSA;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Service.KRPC;
using KRPC.Utils;
using InvalidOperationException = KRPC.Service.KRPC.InvalidOperationException;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// This represents an active mostly managed physics object and could include rovers, probes, etc.
    /// </summary>
    [KRPCClass (Service = "KSA")]
    public class Vehicle : Equatable<Vehicle>, IGameObjectState
    {
		readonly global::KSA.Vehicle vehicle;

        internal Vehicle (global::KSA.Vehicle vehicle)
        {
            // Null is refused here, so the wrapped field is never null for the lifetime of the
            // wrapper.
            this.vehicle = vehicle ?? throw new ArgumentNullException (nameof (vehicle));
        }

        /// <summary>
        /// Two wrappers are equal only when they wrap the very same game vehicle. The hash below
        /// uses that same object, so the two stay consistent.
        /// </summary>
        public override bool Equals (Vehicle other)
			=> !(other is null)
			&& ReferenceEquals (vehicle, other.vehicle);

        /// <summary>
        /// Does not go through InternalVehicle, so the state can still be read after the vehicle
        /// has been destroyed.
        /// </summary>
        public GameObjectState GameObjectState => Vehicles.StateOf (vehicle);

		public override int GetHashCode () => vehicle.GetHashCode ();

		/// <summary>
		/// Every member reads the vehicle through here, so any use after the vehicle is gone throws
		/// ObjectDestroyedException rather than touching a stale object.
		/// </summary>
		public global::KSA.Vehicle InternalVehicle
			=> Vehicles.Exists (vehicle)
			? vehicle
			: throw new ObjectDestroyedException ("The vehicle no longer exists");

		/// <summary>
		/// Name of the vehicle. No two vehicles can have the same name.
		/// </summary>
		[KRPCProperty]
        public string Name {
			// The name is the vehicle's Id, which the setter keeps unique through Rename.
			get => InternalVehicle.Id;
			set {
				// Rename returns false when another vehicle already holds the name, and the name
				// is then left unchanged.
				if(!Vehicles.Rename (InternalVehicle, value))
					throw new ArgumentException ("The name is in use");
			}
		}

		/// <summary>
		/// Schedules a <paramref name="vehicle"/> for immediate destruction and waits for it to be destroyed.
		/// </summary>
		[KRPCMethod]
        public void Destroy()
        {
            // The vehicle is captured before queuing, so the wait below polls that exact object.
            // Destruction is only buffered as an input event and happens later.
            var v = InternalVehicle;
			InputEvents.VehicleDestroyBuffer.Add (new ()
			{
				Vehicle = v,
			});
            // Blocks until Vehicles.Exists reports the captured vehicle gone.
            Waits.Until(() => !Vehicles.Exists(v), 10);
        }

		/// <summary>
		/// Checks if the vehicle can be recovered.
		/// </summary>
		[KRPCProperty]
		public bool CanRecover => InternalVehicle.CanRecover;

		/// <summary>
		/// Recovers the vehicle and waits for it to be destroyed.
		/// Throws an exception if the vehicle cannot be recovered.
		/// </summary>
		[KRPCMethod]
		public void Recover()
		{
			var v = InternalVehicle;
			// Checked here so that a vehicle which cannot be recovered gives a clear exception
			// instead of reaching Recover.
			if(!v.CanRecover)
				throw new InvalidOperationException ("The vehicle cannot be recovered");
			v.Recover ();
			Waits.Until(() => !Vehicles.Exists(v), 10);
		}

		/// <summary>
		/// The situation of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public Situation Situation => InternalVehicle.Situation.Map<Situation> ();

		/// <summary>
		/// Whether the <paramref name="vehicle"/> is on rails.
		/// </summary>
		[KRPCProperty]
		public bool OnRails => SituationEx.IsOnRails (InternalVehicle.Situation);

		/// <summary>
		/// Whether the <paramref name="vehicle"/> has left its setup phase,
		/// i.e. whether it was launched.
		/// </summary>
		[KRPCProperty]
		public bool HasLaunched => InternalVehicle.HasLaunched;

		/// <summary>
		/// The time (in seconds since epoch) at which the vehicle left its setup phase,
		/// i.e. was launched.
		/// </summary>
		[KRPCProperty]
		public double LaunchTime => InternalVehicle.LaunchGameTime.Seconds ();

		/// <summary>
		/// Total mass of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public float Mass => InternalVehicle.TotalMass;

		/// <summary>
		/// Total mass of the <paramref name="vehicle"/> and all its <see cref="Part"/>s being <see cref="Part.IsEmpty">empty</see>.
		/// </summary>
		[KRPCProperty]
		public float DryMass => Parts.Sum (part => part.DryMass);

		/// <summary>
		/// Returns the 3x3 inertia tensor of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Tuple<double, double, double>> InertiaTensor {
			get {
				var matrix = Inertia ();
				// Row i of the tensor becomes one tuple, giving the client three rows of three.
				var list = new List<Tuple<double, double, double>> (3);
				for(var i = 0; i < 3; ++i)
					list.Add (new (matrix[i, 0], matrix[i, 1], matrix[i, 2]));
				return list;
			}
		}

		/// <summary>
		/// Returns diagonal of the inertia tensor of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public Tuple<double, double, double> MomentOfInertia {
			// These are the moments about the helm axes. They equal the principal moments only
			// when the helm axes align with the principal axes.
			get {
				var matrix = Inertia ();
				return new (
					matrix[0, 0],
					matrix[1, 1],
					matrix[2, 2]
					);
			}
		}

		/// <summary>
		/// Expresses the body-frame inertia in the helm axes as A^T·I·A, where the columns of A are
		/// the helm unit axes written in body coordinates. If Helm2Body is the identity, the result
		/// equals the body tensor itself. If it swaps X and Y, entries [0,0] and [1,1] swap places.
		/// </summary>
		private double[,] Inertia ()
		{
			var vehicle = InternalVehicle;
            Symmetric3x3 inertia = vehicle.TotalMassPropsBody.Inertia;
			var basisVectors = new double3[] { double3.UnitX, double3.UnitY, double3.UnitZ };
			// Each helm basis vector is carried into the body frame, so the rows of the returned
			// tensor follow helm X, Y, Z rather than body axes.
			var axes = basisVectors.Select (axis => axis.Transform (vehicle.Helm2Body)).ToArray ();

			var inertiaTensor = new double[3, 3];
			for(var j = 0; j < 3; ++j)
			{
				var axis = axes[j];
				// The stored tensor is symmetric and only keeps the lower triangle (XX, YX, YY,
				// ZX, ZY, ZZ). So YX also stands in for XY, ZX for XZ and ZY for YZ when forming
				// I·axis.
				var inertiaAxis = new double3(
				    inertia.XX * axis.X + inertia.YX * axis.Y + inertia.ZX * axis.Z,
				    inertia.YX * axis.X + inertia.YY * axis.Y + inertia.ZY * axis.Z,
				    inertia.ZX * axis.X + inertia.ZY * axis.Y + inertia.ZZ * axis.Z
			    );

				// Entry [i,j] is axis_i·(I·axis_j). The result is therefore symmetric like the
				// input, and its trace is unchanged by the rotation.
				for(var i = 0; i < 3; ++i)
					inertiaTensor[i, j] = double3.Dot (axes[i], inertiaAxis);
			}

			return inertiaTensor;
		}

		/// <summary>
		/// Acceleration (e.g. engine thrust + surface force (drag, lift), but not gravity) of the <paramref name="vehicle"/>,
		/// in the reference frame.
		/// </summary>
		[KRPCMethod]
		public Tuple<double, double, double> Acceleration (ReferenceFrame? referenceFrame)
		{
			var vehicle = InternalVehicle;
			// Acceleration is kept in body axes. It is rotated into the Cce frame and then passed
			// as a direction, so no translation is applied.
			return Vectors.ToTuple (referenceFrame!.DirectionFromEcl (vehicle.AccelerationBody.Transform (vehicle.Body2Cce)));
		}

		/// <summary>
		/// Angular acceleration (e.g. caused by engines or thrusters, but not gravity gradiant torque) of the <paramref name="vehicle"/>,
		/// in the reference frame.
		/// </summary>
		[KRPCMethod]
		public Tuple<double, double, double> AngularAcceleration (ReferenceFrame? referenceFrame)
		{
			var vehicle = InternalVehicle;
			// Same conversion as Acceleration, applied to the angular acceleration vector.
			return Vectors.ToTuple (referenceFrame!.DirectionFromEcl (vehicle.AngularAccelerationBody.Transform (vehicle.Body2Cce)));
		}

		/// <summary>
		/// Total mass of propellant stored in the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public float PropellantMass => InternalVehicle.PropellantMass;

		/// <summary>
		/// Maximum thrust the <paramref name="vehicle"/> can theoretically sustain.
		/// </summary>
		[KRPCProperty]
		public float AvailableThrust => (float)KRPC.KSA.Utils.Engines.Performance (InternalVehicle, true).thrust;

		/// <summary>
		/// Current thrust of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public float Thrust => (float)KRPC.KSA.Utils.Engines.Performance (InternalVehicle, false).thrust;

		/// <summary>
		/// Specific impulse of the <paramref name="vehicle"/>, expressed in seconds.
		/// This is determined from its <see cref="AvailableThrust"/> and propellant flow rates.
		/// </summary>
		[KRPCProperty]
		public float SpecificImpulse {
			get {
				var (thrust, massFlow) = KRPC.KSA.Utils.Engines.Performance (InternalVehicle, true);
				// Isp = thrust / (massFlow · g0) with standard gravity g0 = 9.80665 m/s². Example:
				// 100000 N at 34 kg/s gives 100000 / 333.43 ≈ 300 s. With no mass flow it returns
				// 0 instead of dividing by zero.
				return (float)(massFlow > 0 ? thrust / (massFlow * KRPC.KSA.Utils.Engines.G0) : 0);
			}
		}

		/// <summary>
		/// All <see cref="Part"/>s of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Part> Parts
			=> InternalVehicle
				.Parts
				.Parts
				.ToArray ()
				.Select (part => new Part (part))
				.ToList ();

		/// <summary>
		/// All <see cref="Part"/>s of the <paramref name="vehicle"/> with the given <paramref name="name"/>.
		/// </summary>
		[KRPCMethod]
		public IList<Part> PartsWithName (string? name)
			=> Parts
				.Where (part => part.Name == name)
				.ToList ();

		/// <summary>
		/// All <see cref="Seat"/>s of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Seat> Seats
			=> Parts
				.SelectMany (part => part.Seats)
				.ToList ();

		/// <summary>
		/// All <see cref="Kitten"/>s aboard the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Kitten> Crew
			=> Seats
				.Select (seat => seat.Kitten)
				.Where (kitten => kitten != null)
				.ToList ();

		/// <summary>
		/// Total number of kittens (crew capacity) the <paramref name="vehicle"/> can support.
		/// </summary>
		[KRPCProperty]
		public int CrewCapacity => InternalVehicle.Crew.Length;

		/// <summary>
		/// Whether the <paramref name="vehicle"/> is controllable.
		/// </summary>
		[KRPCProperty]
		public bool Controllable => InternalVehicle.IsControllable;

		/// <summary>
		/// Mission associated with the vehicle.
		/// </summary>
		[KRPCProperty (Nullable = true)]
		public Mission? Mission
			=> InternalVehicle.Parts.Mission == null
			? null
			: new Mission (this);

		/// <summary>
		/// All past and queued <see cref="CrewEvent"/>s for the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<CrewEvent> CrewEvents => CrewEvent.Of (this);

		/// <summary>
		/// Silently returns nulls if there aren't any events.
		/// </summary>
		[KRPCProperty (Nullable = true)]
		public CrewEvent? NextCrewEvent {
			get {
				// The first event still to come is the next one; past events are skipped. An empty
				// queue gives null instead of throwing.
				var now = global::KSA.Universe.GetElapsedSeconds ();
				var queue = CrewEvent.Of (this).FindAll (e => e.UT > now);
				return queue.Count == 0
					? null
					: queue[0];
			}
		}

		/// <summary>
		/// Whether the <paramref name="vehicle"/> has a control module.
		/// </summary>
		[KRPCProperty]
		public bool HasControlModule => InternalVehicle.HasControlModule;

		/// <summary>
		/// The explicit reason the <paramref name="vehicle"/> is uncontrollable or <see cref="Controllable"/>
		/// if it is managed.
		/// </summary>
		[KRPCProperty]
		public KRPC.KSA.Services.ControlState ControlState {
			get {
				var vehicle = InternalVehicle;
				// Order matters: a missing control module outranks every other reason, and a
				// controllable vehicle is reported as such before the private field is consulted.
				if(!vehicle.HasControlModule)
					return KRPC.KSA.Services.ControlState.NoControlModule;
				if(vehicle.IsControllable)
					return KRPC.KSA.Services.ControlState.Controllable;
				// Reached only for a vehicle with a control module that is not controllable. Any
				// reason not listed here is reported as Controllable.
				return control (vehicle) switch {
					global::KSA.VehicleControl.NoCrew => KRPC.KSA.Services.ControlState.NoCrew,
					global::KSA.VehicleControl.IncapacitatedCrew => KRPC.KSA.Services.ControlState.CrewIncapacitated,
					global::KSA.VehicleControl.ProbeCorePower => KRPC.KSA.Services.ControlState.ProbeCoreUnpowered,
					global::KSA.VehicleControl.ProbeCoreOff => KRPC.KSA.Services.ControlState.ProbeCoreOff,
					global::KSA.VehicleControl.ProbeCoreFailed => KRPC.KSA.Services.ControlState.ProbeCoreFailed,
					global::KSA.VehicleControl.ProbeCoreStormStandby => KRPC.KSA.Services.ControlState.ProbeCoreStormStandby,
					global::KSA.VehicleControl.ProbeCoreReboot => KRPC.KSA.Services.ControlState.ProbeCoreRebooting,
					_ => KRPC.KSA.Services.ControlState.Controllable,
                };
            }
        }

		/// <summary>
		/// Controller of the <paramref name="vehicle"/>'s crewed modules such as <see cref="Habitat"/>, assuming they exist.
		/// </summary>
		[KRPCProperty (Nullable = true)]
		public LifeSupport? LifeSupport
			=> !InternalVehicle.Parts.Modules.Get<global::KSA.Habitat> ().IsEmpty
			? new LifeSupport (this)
			: null;

		/// <summary>
		/// All <see cref="HabitatZone"/>s of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<HabitatZone> HabitatZones
		{
			get
			{
				// Each zone is exposed through its Lead.
				var zones = InternalVehicle.Parts.EnsureHabitatZones().ToArray();
				return zones
					.Select (zone => new HabitatZone (this, zone.Lead))
					.ToList ();
			}
		}

		/// <summary>
		/// All <see cref="Habitat"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Habitat> Habitats
			=> Parts
				.SelectMany (part => part.Habitats)
				.ToList ();

		/// <summary>
		/// All <see cref="Engine"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Engine> Engines
			=> Parts
				.Select (part => part.Engine)
				.Where (engine => engine != null)
				.ToList ();

		/// <summary>
		/// All <see cref="RCS"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<RCS> RCS
			=> Parts
				.Select (part => part.RCS)
				.Where (rcs => rcs != null)
				.ToList ();

		/// <summary>
		/// All <see cref="Decoupler"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Decoupler> Decouplers
			=> Parts
				.Select (part => part.Decoupler)
				.Where (decoupler => decoupler != null)
				.ToList ();

		/// <summary>
		/// All <see cref="Parachute"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Parachute> Parachutes
			=> Parts
				.Select (part => part.Parachute)
				.Where (parachute => parachute != null)
				.ToList ();

		/// <summary>
		/// All <see cref="Tank"/>s of the <paramref name="vehicle"/>,
		/// in no particular order.
		/// </summary>
		[KRPCProperty]
		public IList<Tank> Tanks
			=> Parts
				.SelectMany (part => part.Tanks)
				.ToList ();

		/// <summary>
		/// Enumerates all of the <paramref name="vehicle"/>'s <see cref="Tank"/> <see cref="FuelLink"/>s.
		/// </summary>
		[KRPCProperty]
		public IList<FuelLink> FuelLinks
			=> InternalVehicle
				.Parts
				.FuelLinks
				.Links
				.ToArray()
				.Select (link => new FuelLink (link))
				.ToList ();

		/// <summary>
		/// All <see cref="Battery"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Battery> Batteries
			=> Parts
				.SelectMany (part => part.Batteries)
				.ToList ();

		/// <summary>
		/// All <see cref="SolarPanel"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<SolarPanel> SolarPanels
			=> Parts
				.SelectMany (part => part.SolarPanels)
				.ToList ();

		/// <summary>
		/// All <see cref="Generator"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Generator> Generators
			=> Parts
				.SelectMany (part => part.Generators)
				.ToList ();

		/// <summary>
		/// All <see cref="PowerConsumer"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<PowerConsumer> PowerConsumers
			=> Parts
				.SelectMany (part => part.PowerConsumers)
				.ToList ();

		/// <summary>
		/// All <see cref="Avionics"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Avionics> Avionics
			=> Parts
				.Select (part => part.Avionics)
				.Where (avionics => avionics != null)
				.ToList ();

		/// <summary>
		/// All <see cref="Light"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Light> Lights
			=> Parts
				.SelectMany (part => part.Lights)
				.ToList ();

		/// <summary>
		/// All <see cref="Deployable"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Deployable> Deployables
			=> Parts
				.SelectMany (part => part.Deployables)
				.ToList ();

		/// <summary>
		/// All <see cref="MagneticScoop"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<MagneticScoop> MagneticScoops
			=> Parts
				.SelectMany (part => part.MagneticScoops)
				.ToList ();

		/// <summary>
		/// Total energy stored across all <see cref="Battery"/>s
		/// of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public float StoredEnergy
			=> Batteries.Sum (battery => battery.StoredEnergy);

		/// <summary>
		/// Total energy capacity across all <see cref="Battery"/>s
		/// of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public float EnergyCapacity
			=> Batteries.Sum (battery => battery.EnergyCapacity);

		/// <summary>
		/// Sum of the power of all <see cref="SolarPanel"/>s and <see cref="Generator"/>s minus all <see cref="PowerConsumer"/>s
		/// of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public float NetPower
			=> SolarPanels.Sum (panel => panel.Power)
			+ Generators.Sum (generator => generator.Power)
			- PowerConsumers.Sum (consumer => consumer.Power);

		/// <summary>
		/// All <see cref="DockingPort"/> control modules of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<DockingPort> DockingPorts
			=> Parts
				.Select (part => part.DockingPort)
				.Where (port => port != null)
				.ToList ();

		/// <summary>
		/// Root <see cref="Part"/> of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public Part RootPart => new (InternalVehicle.Parts.Root);

		/// <summary>
		/// Lists all the resources available on the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public IList<Resource> Resources => Resource.Of (InternalVehicle);

		/// <summary>
		/// Total delta-v of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public float DeltaV => InternalVehicle.TotalDeltaV ();

		/// <summary>
		/// All <see cref="KRPC.KSA.Services.Sequence"/> in which the <paramref name="vehicle"/> operates.
		/// </summary>
		[KRPCProperty]
		public IList<Sequence> Sequences
		{
			get
			{
				// Each sequence number the vehicle takes part in becomes one Sequence bound to
				// this vehicle.
				var vehicle = InternalVehicle;
				return vehicle
					.Numbers ()
					.Select (number => new Sequence (vehicle, number))
					.ToList ();
			}
		}

		/// <summary>
		/// Designates a target <paramref name="vehicle"/> for navigation (for e.g. rendezvous autoheadings).
		/// <br/>
		/// Null if nothing is being targeted, or if the target is not a vehicle (e.g. a body or a kitten).
		/// </summary>
		[KRPCProperty (Nullable = true)]
		public Vehicle? TargetVehicle {
			// An EVA kitten is itself a vehicle, so it is excluded explicitly. Otherwise it would
			// be reported as a target vehicle.
			get => InternalVehicle.Target is global::KSA.Vehicle v and not global::KSA.KittenEva ? new (v) : null;
			set{
				var v = InternalVehicle;
				// Null clears the target. Comparing the game objects, rather than the wrappers,
				// stops a second wrapper of this same vehicle from targeting it.
				if(value != null && ReferenceEquals (value.InternalVehicle, v))
					throw new ArgumentException ("A vehicle cannot target itself");
				// Passing null as the part clears any previously targeted part.
				v.SetTarget (value?.InternalVehicle, null);
			}
		}

		/// <summary>
		/// Designates a target <paramref name="body"/> for navigation.
		/// <br/>
		/// Null if nothing is being targeted, or if the target is not a body (e.g. a vehicle or a part).
		/// </summary>
		[KRPCProperty (Nullable = true)]
		public Body? TargetBody {
			get => InternalVehicle.Target is global::KSA.IParentBody b ? new Body (b) : null;
			set {
				var v = InternalVehicle;
				if(value is null)
				{
					v.SetTarget (null, null);
					return;
				}
				// Only bodies that are also orbiters can be targeted. Other bodies are refused
				// rather than cleared.
				if(!(value.InternalBody is IOrbiter orbiter))
					throw new ArgumentException ("The body cannot be targeted");
				v.SetTarget (orbiter, null);
			}
		}

		/// <summary>
		/// A <see cref="TargetVehicle"/>'s <paramref name="part"/> to pick for navigation.
		/// Returns <c>null</c> if nothing is being targeted, or if the target isn't a vehicle or a vehicle part (e.g. a docking port).
		/// Setting it to a non-null <see cref="Part"/> also sets the <paramref name="vehicle.TargetVehicle"/> automatically.
		/// </summary>
		/// <remarks>
		/// On the other hand, setting <paramref name="vehicle.TargetVehicle"/> to null will also set the target <paramref name="part"/> to null.
		/// </remarks>
		[KRPCProperty (Nullable = true)]
		public Part? TargetPart {
			get {
				var vehicle = InternalVehicle;
				var part = vehicle.TargetPart;
				// A stored target part is reported only while the current target is a vehicle, so
				// a part left over after switching to a body is hidden.
				return part != null && (object)vehicle.Target is global::KSA.Vehicle
					? new (part)
					: null;
			}
			set {
				var vehicle = InternalVehicle;
				if(value is null)
				{
					vehicle.SetTarget (null, null);
					return;
				}
				// The part's own vehicle becomes the target together with the part.
				var v = value.InternalVehicle;
				// The owning vehicle is compared, so any part of this vehicle is refused, not just
				// the root.
				if(v == vehicle)
					throw new ArgumentException ("A vehicle cannot target its own part");
				vehicle.SetTarget (v, value.InternalPart);
			}
		}

		/// <summary>
		/// <c>true</c> if the <paramref name="vehicle"/> is debris.
		/// </summary>
		[KRPCProperty]
		public bool IsDebris => InternalVehicle.IsDebris;

		/// <summary>
		/// Peak g-load the <paramref name="vehicle"/> experienced.
		/// Denominated in <see href="https://en.wikipedia.org/wiki/G-force#g-units"/> (g).
		/// </summary>
		[KRPCProperty]
		public float PeakGLoad => (float)InternalVehicle.StructuralLoad.PeakGLoad;

		/// <summary>
		/// Same as <see cref="PeakGLoad"/>, but returns the maximum g-load of the vehicle's structure.
		/// Denominated in <see href="https://en.wikipedia.org/wiki/G-force#g-units"/> (g).
		/// </summary>
		[KRPCProperty]
		public float MaxGLoad => (float)InternalVehicle.StructuralLoad.MaxGLoad;

		/// <summary>
		/// Peak dynamic pressure the <paramref name="vehicle"/> experienced.
		/// </summary>
		[KRPCProperty]
		public float PeakDynamicPressure => (float)InternalVehicle.StructuralLoad.PeakDynamicPressure;

		/// <summary>
		/// Same as <see cref="PeakDynamicPressure"/>, but returns the maximum dynamic pressure of the vehicle's structure.
		/// </summary>
		[KRPCProperty]
		public float MaxDynamicPressure => (float)InternalVehicle.StructuralLoad.MaxDynamicPressure;

		/// <summary>
		/// List of automated maneuver <see cref="Burn"/>s of the <paramref name="vehicle"/>, if any.
		/// </summary>
		[KRPCProperty]
		public IList<Burn> Burns
		{
			get
			{
				var vehicle = InternalVehicle;
				var plan = vehicle.BurnPlan;
				var burns = new List<Burn> ();
				global::KSA.Burn burn;
				for(int i = 0; i < plan.BurnCount; i++)
				{
					// Slots that TryGetBurn cannot return, and departure burns owned by a parent,
					// are skipped. The list keeps plan order otherwise.
					if(plan.TryGetBurn(i, out burn) && !burn.ParentDepartureBurn)
						burns.Add (new (vehicle, burn));
				}
				return burns;
			}
		}

		/// <summary>
		/// Sets a <paramref name="vehicle"/>'s burn at specified <paramref name="ut"/> (in seconds since epoch),
		/// with <paramref name="prograde"/>, <paramref name="normal"/> and <paramref name="radial"/> delta-v components (m/s),
		/// and adds it to the flight plan to be handled by <see cref="FlightComputer"/> when the time comes.
		/// <br/>
		/// The resulting burn is returned.
		/// </summary>
		/// <param name="ut">UT of the burn in seconds since the game epoch.</param>
		/// <param name="prograde">Prograde delta-v in m/s.</param>
		/// <param name="normal">Normal delta-v in m/s.</param>
		/// <param name="radial">Radial delta-v in m/s.</param>
		[KRPCMethod]
		public Burn AddBurn (
			double ut,
			float prograde = 0,
			float normal = 0,
			float radial = 0)
		{
			var vehicle = InternalVehicle;
			// Rejects NaN and infinities in any delta-v component before a burn is created from
			// them.
			if(!(float.IsFinite (prograde) && float.IsFinite (normal)) || !float.IsFinite (radial))
				throw new ArgumentException ("The change in velocity is not finite");
			// Written as a negation so that a NaN ut, for which every comparison is false, is also
			// rejected along with past or present times.
			if(!(ut > Universe.GetElapsedSeconds ()))
				throw new ArgumentException ("The time of the burn is not in the future");
			var time = new UniverseTime (ut);
			// A null patch means the time lies past the end of the predicted trajectory, so no
			// orbit point exists to anchor the burn.
			var patch = vehicle.FlightPlan.TryFindPatch (time)
				?? throw new ArgumentException ("The time of the burn is beyond the predicted trajectory");
			var burn = global::KSA.Burn.Create (
				patch.Orbit.GetPointAt (time),
				ut,
				new double3 (prograde, normal, radial),
				patch,
				vehicle);
			vehicle.FlightComputer.AddBurn (burn);
			// The burn is already in the flight computer here; waiting only delays the reply until
			// its timing has been computed.
			return WaitForTiming (vehicle, burn, 0);
		}

		/// <summary>
		/// Re-runs itself on later updates through YieldException until the game has timed the
		/// burn. It gives up after 10 retries, or at once while the game is paused, and then
		/// returns the burn even if it is still untimed.
		/// </summary>
		private static Burn WaitForTiming (global::KSA.Vehicle vehicle, global::KSA.Burn burn, int updates)
		{
			var wrap = new Burn (vehicle, burn);
			// updates starts at 0, so at most 10 yields happen before the wrapper is returned
			// unconditionally.
			if(updates < 10 && !Universe.IsPaused () && !wrap.IsTimed)
				throw new YieldException<Func<Burn>> (() => WaitForTiming (vehicle, burn, updates + 1));
			return wrap;
		}

		/// <summary>
		/// Instantaneous orbit of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty]
		public Orbit Orbit => new (InternalVehicle);

		/// <summary>
		/// Current flight data of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty (GameScene = GameScene.Flight)]
		public Flight Flight => new (InternalVehicle);

		/// <summary>
		/// Controllable inputs of the <paramref name="vehicle"/>.
		/// </summary>
		[KRPCProperty (GameScene = GameScene.Flight)]
		public Control Control => new (InternalVehicle);

		/// <summary>
		/// High-level auto-pilot capable of pointing the <paramref name="vehicle"/> in directions determined by you.
		/// </summary>
		[KRPCProperty (GameScene = GameScene.Flight)]
		public AutoPilot AutoPilot => new (InternalVehicle);

		/// <summary>
		/// The vessel's reference frame.
		/// </summary>
		[KRPCProperty]
		public ReferenceFrame ReferenceFrame => new (ReferenceFrame.Kind.Vehicle, InternalVehicle);

		/// <summary>
		/// The reference frame that is fixed relative to the vessel's surface of its current <see cref="Body"/>.
		/// </summary>
		[KRPCProperty]
		public ReferenceFrame SurfaceReferenceFrame => new (ReferenceFrame.Kind.VehicleSurface, InternalVehicle);

		/// <summary>
		/// The orbital reference frame of the vessel.
		/// </summary>
		[KRPCProperty]
		public ReferenceFrame OrbitalReferenceFrame => new (ReferenceFrame.Kind.VehicleOrbital, InternalVehicle);

		/// <summary>
		/// Position of the <paramref name="vehicle"/> in the <paramref name="referenceFrame"/>.
		/// </summary>
		[KRPCMethod]
		public Tuple<double, double, double> Position (ReferenceFrame referenceFrame)
			=> referenceFrame
				.PositionFromEcl (InternalVehicle.GetPositionEcl ())
				.ToTuple ();

		/// <summary>
		/// Linear velocity of the <paramref name="vehicle"/> in the <paramref name="referenceFrame"/>.
		/// </summary>
		[KRPCMethod]
		public Tuple<double, double, double> Velocity (ReferenceFrame? referenceFrame)
		{
			var vehicle = InternalVehicle;
			return referenceFrame!
				.VelocityFromEcl (vehicle.GetPositionEcl (), vehicle.GetVelocityEcl ())
				.ToTuple ();
		}

		/// <summary>
		/// The direction of the <paramref name="vehicle"/> in the <paramref name="referenceFrame"/>,
		/// as a normalized vector. The vector points in the same direction as the vessel's heading
		/// (the direction that the nose is pointing).
		/// </summary>
		[KRPCMethod]
		public Tuple<double, double, double> Direction (ReferenceFrame referenceFrame)
		{
			// The nose is taken to be the helm X axis. Because it is converted as a direction, the
			// result has unit length whenever the rotation preserves length.
			var directionEcl = double3.UnitX.Transform (InternalVehicle.GetHelm2Cce ());
			return referenceFrame.DirectionFromEcl (directionEcl).ToTuple ();
		}

		/// <summary>
		/// The rotation of the <paramref name="vehicle"/> in the <paramref name="referenceFrame"/>,
		/// as a quaternion <c>(x, y, z, w)</c>.
		/// </summary>
		[KRPCMethod]
		public Tuple<double, double, double, double> Rotation (ReferenceFrame? referenceFrame)
			=> referenceFrame!
				.RotationFromEcl (InternalVehicle.GetHelm2Cce ())
				.ToTuple ();

		/// <summary>
		/// Angular velocity of the <paramref name="vehicle"/> in the <paramref name="referenceFrame"/>,
		/// as a vector. The magnitude of the vector is in radians per second, and the direction of the
		/// vector indicates the axis of rotation (using the right-hand rule).
		/// </summary>
		[KRPCMethod]
		public Tuple<double, double, double> AngularVelocity (ReferenceFrame? referenceFrame)
			=> referenceFrame!
				.AngularVelocityFromEcl (InternalVehicle.AngularVelocityEcl ())
				.ToTuple ();

		/// <summary>
		/// Reads the game's private _control field, which ControlState needs and the vehicle does
		/// not expose. The field is named by a string, so a rename in the game type is not caught
		/// by the compiler.
		/// </summary>
		private static readonly Func<global::KSA.Vehicle, global::KSA.VehicleControl> control
			= Accessor.Getter<global::KSA.Vehicle, global::KSA.VehicleControl> ("_control");
    }
}
