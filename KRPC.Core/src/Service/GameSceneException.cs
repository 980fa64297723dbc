using System;

namespace KRPC.Service
{
    /// <summary>
    /// A procedure was called in a game scene in which it is not available.
    /// </summary>
    sealed class GameSceneException : Exception
    {
        public GameSceneException (string message) : base (message)
        {
        }
    }
}
