using KRPC.Service.Attributes;

namespace KRPC.KSA.FlightSoftware;

/// <summary>
/// Who drives the flight-software inputs.
/// </summary>
[KRPCEnum(Service = "KFS")]
public enum ControlMode
{
	/// <summary>
	/// The pilot is in full control.
	/// </summary>
	Pilot,
    /// <summary>
    /// The program is in full control.
    /// </summary>
    FullControl,
}
