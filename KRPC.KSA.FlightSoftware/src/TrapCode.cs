using KRPC.Service.Attributes;

namespace KRPC.KSA.FlightSoftware;

/// <summary>
/// What stops a running program.
/// </summary>
[KRPCEnum(Service = "KFS")]
public enum TrapCode
{
	/// <summary>
	/// A byte that is no opcode was hit.
	/// </summary>
	IllegalOpcode = 1,
	/// <summary>
	/// Too many pending values.
	/// </summary>
	OperandOverflow = 2,
	/// <summary>
	/// An instruction popped an empty operand stack.
	/// </summary>
	OperandUnderflow = 3,
	/// <summary>
	/// Too many pending returns.
	/// </summary>
	ReturnOverflow = 4,
	/// <summary>
	/// The boot copy ran past the top of RAM.
	/// </summary>
	InitOverrun = 5,
	/// <summary>
	/// A frame claim ran past the top of RAM.
	/// </summary>
	StackOverflow = 6,
	/// <summary>
	/// An access through a null reference.
	/// </summary>
	NullAccess = 7,
    /// <summary>
    /// An access through a bad reference.
    /// </summary>
	BadAddress = 8,
    /// <summary>
    /// A write through a read-only reference or into a read-only allocation.
    /// </summary>
	ReadOnly = 9,
    /// <summary>
    /// An access not aligned to its target.
    /// </summary>
	Misaligned = 10,
    /// <summary>
    /// An integer divide, remainder or shift by zero.
    /// </summary>
	DivisionByZero = 11,
    /// <summary>
    /// An array access outside its bounds.
    /// </summary>
	Bounds = 12,
    /// <summary>
    /// The program failed one of its own checks.
    /// </summary>
	User = 13,
    /// <summary>
    /// A branch whose target is off the image or whose slot is empty.
    /// </summary>
	BadJump = 14,
    /// <summary>
    /// A syscall whose input is empty or malformed.
    /// </summary>
	BadSyscall = 15,
    /// <summary>
    /// A yield whose resume field is invalid.
    /// </summary>
	BadYield = 16,
    /// <summary>
    /// The VM itself faulted.
    /// </summary>
	MemoryError = 17,
}
