using KRPC.Service.Attributes;

namespace KRPC.KSA.FlightSoftware;

/// <summary>
/// The computer's place in its life.
/// </summary>
[KRPCEnum(Service = "KFS")]
public enum ComputerState
{
	/// <summary>
	/// Nothing is loaded.
	/// </summary>
	NoSoftware,
	/// <summary>
	/// A program is loaded; it runs only when started.
	/// </summary>
	Standby,
	/// <summary>
	/// Starting up.
	/// </summary>
	Boot,
	/// <summary>
	/// Executing.
	/// </summary>
	Running,
	/// <summary>
	/// Program ended.
	/// </summary>
	Idle,
	/// <summary>
	/// Trap or kill.
	/// </summary>
	Halted,
}
