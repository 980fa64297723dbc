using KRPC.Service.Attributes;

namespace KRPC.KSA.FlightSoftware;

/// <summary>
/// One problem found in a program.
/// </summary>
[KRPCStruct(Service = "KFS")]
public struct Diagnostic
{
    /// <summary>
    /// True for a build error, false for a warning.
    /// </summary>
    [KRPCProperty] public bool Error { get; set; }
    /// <summary>
    /// The diagnostic's code.
    /// </summary>
    [KRPCProperty] public string Code { get; set; }
    /// <summary>
    /// The file the diagnostic is in.
    /// </summary>
    [KRPCProperty] public string File { get; set; }
    /// <summary>
    /// The line the problem starts on.
    /// </summary>
    [KRPCProperty] public int Line { get; set; }
    /// <summary>
    /// The column the problem starts at.
    /// </summary>
    [KRPCProperty] public int Column { get; set; }
    /// <summary>
    /// What is wrong.
    /// </summary>
    [KRPCProperty] public string Message { get; set; }
    /// <summary>
    /// A suggested fix, when there is one.
    /// </summary>
    [KRPCProperty(Nullable = true)] public string? Hint { get; set; }
}
