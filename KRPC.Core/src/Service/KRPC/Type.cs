using KRPC.Service.Attributes;

namespace KRPC.Service.KRPC
{
    /// <summary>
    /// A type of value, as expressions use it.
    /// </summary>
    [KRPCClass (Service = "KRPC")]
    public sealed class Type
    {
        Type ()
        {
        }
    }
}
