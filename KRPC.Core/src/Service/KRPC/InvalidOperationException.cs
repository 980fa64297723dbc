using System;

namespace KRPC.Service.KRPC
{
    /// <summary>
    /// A call is not valid for the state its object or the game is in.
    /// </summary>
    public sealed class InvalidOperationException : Exception
    {
        public InvalidOperationException (string message) : base (message)
        {
        }
    }
}
