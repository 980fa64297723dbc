using System;

namespace KRPC.Service.KRPC
{
    /// <summary>
    /// A call was made on an object whose game object no longer exists.
    /// </summary>
    public sealed class ObjectDestroyedException : Exception
    {
        public ObjectDestroyedException (string message) : base (message)
        {
        }
    }
}
