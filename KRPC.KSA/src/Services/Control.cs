using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;

using KSA;
using ManualInputs = KSA.ManualControlInputs;

namespace KRPC.KSA.Services
{
	/// <summary>
	/// The control inputs of a vehicle.
	/// </summary>
	[KRPCClass(Service = "KSA", GameScene = GameScene.Flight)]
	public class Control : Equatable<Control>, IGameObjectState
	{
		/// <summary>
		/// This is the number of updates handed to Vehicles.Separated after staging.
		/// </summary>
		const int SequenceSettleUpdates = 3;

		// KSA keeps the manual control inputs in a private field of the vehicle.
		static readonly FieldInfo manualControlInputs = typeof(global::KSA.Vehicle).GetField("_manualControlInputs", BindingFlags.NonPublic | BindingFlags.Instance);

		readonly global::KSA.Vehicle vehicle;

		internal Control(global::KSA.Vehicle vehicle)
		{
			this.vehicle = vehicle;
		}

		/// <inheritdoc/>
		public override bool Equals(Control other)
			=> other is not null && vehicle == other.vehicle;

		/// <inheritdoc/>
		public GameObjectState GameObjectState
			=> Vehicles.StateOf(vehicle);

		/// <inheritdoc/>
		public override int GetHashCode()
			=> vehicle.GetHashCode();

		global::KSA.Vehicle InternalVehicle
			=> new Services.Vehicle(vehicle).InternalVehicle;

		/// <summary>
		/// The engine throttle, between 0 and 1.
		/// </summary>
		[KRPCProperty]
		public float Throttle
		{
			get => InternalVehicle.GetManualThrottle();
			// Throttle saturates into 0 to 1 instead of throwing, unlike the stick axes.
			set => SetInputs((ref ManualInputs inputs) => inputs.EngineThrottle = Math.Clamp(value, 0f, 1f));
		} // end get set

		/// <summary>
		/// Whether the engines are on.
		/// </summary>
		[KRPCProperty]
		public bool EngineOn
		{
			get => GetInputs().EngineOn;
			set => SetInputs((ref ManualInputs inputs) => inputs.EngineOn = value);
		} // end get set

		/// <summary>
		/// The pitch control, -1 nose down, 0 neutral, or 1 nose up.
		/// </summary>
		[KRPCProperty]
		public int Pitch
		{
			// The first flag counts as +1 and the second as -1, so pitch up is positive.
			get => GetAxis(ThrusterMapFlags.PITCH_UP, ThrusterMapFlags.PITCH_DOWN);
			set => SetAxis(value, ThrusterMapFlags.PITCH_UP, ThrusterMapFlags.PITCH_DOWN);
		} // end get set

		/// <summary>
		/// The yaw control, -1 yaw left, 0 neutral, or 1 yaw right.
		/// </summary>
		[KRPCProperty]
		public int Yaw
		{
			get => GetAxis(ThrusterMapFlags.YAW_RIGHT, ThrusterMapFlags.YAW_LEFT);
			set => SetAxis(value, ThrusterMapFlags.YAW_RIGHT, ThrusterMapFlags.YAW_LEFT);
		} // end get set

		/// <summary>
		/// The roll control, -1 roll left, 0 neutral, or 1 roll right.
		/// </summary>
		[KRPCProperty]
		public int Roll
		{
			get => GetAxis(ThrusterMapFlags.ROLL_RIGHT, ThrusterMapFlags.ROLL_LEFT);
			set => SetAxis(value, ThrusterMapFlags.ROLL_RIGHT, ThrusterMapFlags.ROLL_LEFT);
		} // end get set

		/// <summary>
		/// The forward translation control, -1 back, 0 neutral, or 1 forward.
		/// </summary>
		[KRPCProperty]
		public int Forward
		{
			get => GetAxis(ThrusterMapFlags.FORWARD, ThrusterMapFlags.BACKWARD);
			set => SetAxis(value, ThrusterMapFlags.FORWARD, ThrusterMapFlags.BACKWARD);
		} // end get set

		/// <summary>
		/// The right translation control, -1 left, 0 neutral, or 1 right.
		/// </summary>
		[KRPCProperty]
		public int Right
		{
			get => GetAxis(ThrusterMapFlags.RIGHT, ThrusterMapFlags.LEFT);
			set => SetAxis(value, ThrusterMapFlags.RIGHT, ThrusterMapFlags.LEFT);
		} // end get set

		/// <summary>
		/// The up translation control, -1 down, 0 neutral, or 1 up.
		/// </summary>
		[KRPCProperty]
		public int Up
		{
			get => GetAxis(ThrusterMapFlags.UP, ThrusterMapFlags.DOWN);
			set => SetAxis(value, ThrusterMapFlags.UP, ThrusterMapFlags.DOWN);
		} // end get set

		/// <summary>
		/// Whether the engine pulse mode is on.
		/// </summary>
		[KRPCProperty]
		public bool Pulse
		{
			get => InternalVehicle.FlightComputer.ManualThrustMode == FlightComputerManualThrustMode.PULSE;
			set => InternalVehicle.FlightComputer.ManualThrustMode = value ? FlightComputerManualThrustMode.PULSE : FlightComputerManualThrustMode.NORMAL;
		} // end get set

		/// <summary>
		/// Whether the stabilization system is on.
		/// </summary>
		[KRPCProperty]
		public bool Stabilization
		{
			get => InternalVehicle.IsStabilizationOn();
			set => InternalVehicle.SetStabilization(value);
		} // end get set

		/// <summary>
		/// Whether the reaction control engines are firing.
		/// </summary>
		[KRPCProperty]
		public bool RCS
		{
			get => InternalVehicle.FlightComputer.RCSMode == FlightComputerRCSMode.Fire;
			set => InternalVehicle.FlightComputer.RCSMode = value ? FlightComputerRCSMode.Fire : FlightComputerRCSMode.Kill;
		} // end get set

		/// <summary>
		/// Whether the external lights are on.
		/// </summary>
		[KRPCProperty]
		public bool Lights
		{
			get => InternalVehicle.LightsOn;
			// ToggleLights flips the state, so it is called only when the state differs. Setting
			// the same value again leaves the lights as they are.
			set { var v = InternalVehicle; if (v.LightsOn != value) v.ToggleLights(); }
		} // end get set

		/// <summary>
		/// The active sequence stage, zero-based. Advance with <see cref="ActivateNextSequence"/>.
		/// </summary>
		[KRPCProperty]
		public int ActiveSequence
			=> InternalVehicle.Parts.SequenceList.ActiveSequence;

		/// <summary>
		/// Activate the next sequence stage. Returns the vehicles that separated.
		/// </summary>
		/// <remarks>
		/// Only the active vehicle can stage. Raises <c>InvalidOperationException</c> for any other vehicle.
		/// </remarks>
		[KRPCMethod]
		public IList<Vehicle> ActivateNextSequence()
		{
			var internalVehicle = InternalVehicle;

			// Staging works only on the controlled vehicle. Any other vehicle is refused before
			// anything changes.
			if (internalVehicle != global::KSA.Program.ControlledVehicle)
				throw new InvalidOperationException("The vehicle is not the active vehicle");

			// The vehicles are snapshotted before activation, so those that exist only afterwards
			// can be picked out as separated.
			var before = new HashSet<global::KSA.Vehicle>(Vehicles.All);
			internalVehicle.Parts.SequenceList.ActivateNextSequence(internalVehicle);

			return Vehicles.Separated(before, SequenceSettleUpdates);
		} // end

		// Read one stick axis from the thruster map.
		int GetAxis(ThrusterMapFlags positive, ThrusterMapFlags negative)
		{
			var commands = GetInputs().ThrusterCommandFlags;
			// Both directions set reads 0: UP and DOWN together give 1 - 1 = 0.
			var plus = (commands & positive) == 0 ? 0 : 1;
			var minus = (commands & negative) == 0 ? 0 : 1;

			return plus - minus;
		} // end

		// Set one stick axis, leaving other axes as is.
		void SetAxis(int value, ThrusterMapFlags positive, ThrusterMapFlags negative)
		{
			// The check runs before the inputs are read, so a bad value changes nothing.
			if (value < -1 || value > 1)
				throw new ArgumentOutOfRangeException(nameof(value), "The input is not -1, 0 or 1");

			SetInputs((ref ManualInputs inputs) =>
			{
				// Both directions of this axis are cleared first, so going from 1 to -1 never
				// leaves both set. Bits of other axes are kept.
				var flags = inputs.ThrusterCommandFlags & ~(positive | negative);

				if (value > 0)
					flags |= positive;
				else if (value < 0)
					flags |= negative;

				inputs.ThrusterCommandFlags = flags;
			});
		} // end

		// Read the manual control inputs of the vehicle.
		ManualInputs GetInputs()
			=> (ManualInputs)manualControlInputs.GetValue(InternalVehicle);

		// Update the manual control inputs of the vehicle.
		void SetInputs(InputsSetter setter)
		{
			var v = InternalVehicle;
			// The inputs are read, changed and then written back in full with SetValue. A change
			// made only to the local copy would not reach the vehicle's field.
			var inputs = (ManualInputs)manualControlInputs.GetValue(v);

			setter(ref inputs);
			manualControlInputs.SetValue(v, inputs);
		}

		/// <summary>
		/// The ref parameter lets the lambda change the local inputs in place before they are
		/// written back.
		/// </summary>
		delegate void InputsSetter(ref ManualInputs inputs);
	}
}
