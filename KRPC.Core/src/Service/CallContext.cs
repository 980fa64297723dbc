using System;
using KRPC.Server;

namespace KRPC.Service
{
    /// <summary>
    /// What a procedure may know about the call it runs in, and what the host of the server
    /// gives the built-in service to pause the game.
    /// </summary>
    public static class CallContext
    {
        /// <summary>
        /// The current scene of the game, set by the host.
        /// </summary>
        public static GameScene GameScene { get; set; }

        /// <summary>
        /// Whether the game is paused. Set by the host.
        /// </summary>
        public static Func<bool> IsPaused { internal get; set; }

        /// <summary>
        /// Pauses the game. Set by the host.
        /// </summary>
        public static Action Pause { internal get; set; }

        /// <summary>
        /// Resumes the game. Set by the host.
        /// </summary>
        public static Action Unpause { internal get; set; }

        /// <summary>
        /// The client whose call is running, or null outside a call.
        /// </summary>
        public static IClient Client { get; internal set; }
    }
}
