using KRPC.Service.Attributes;

namespace KRPC.KSA.FlightSoftware;

/// <summary>
/// Why the program stopped, when the computer is in a trap.
/// </summary>
[KRPCStruct(Service = "KFS")]
public struct Trap
{
	/// <summary>
	/// What stopped it.
	/// </summary>
	[KRPCProperty] public TrapCode Code { get; set; }
	/// <summary>
	/// The function the program was in.
	/// </summary>
	[KRPCProperty] public string Function { get; set; }
	/// <summary>
	/// The source file of the function.
	/// </summary>
	[KRPCProperty(Nullable = true)] public string File { get; set; }
	/// <summary>
	/// The line the program was on.
	/// </summary>
	[KRPCProperty] public int Line { get; set; }
}
