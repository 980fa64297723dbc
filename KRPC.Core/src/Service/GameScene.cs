using System;

namespace KRPC.Service
{
    /// <summary>
    /// The scenes of the game. A service, class or property limited to some scenes is available
    /// while <see cref="CallContext.GameScene"/> is one of them; with no scenes given, it is
    /// available in every scene.
    /// </summary>
    [Flags]
    public enum GameScene
    {
        /// <summary>
        /// The menus, with no game loaded.
        /// </summary>
        Menu = 1,
        /// <summary>
        /// A game is loaded.
        /// </summary>
        Flight = 2,
        /// <summary>
        /// The map view.
        /// </summary>
        Map = 4
    }
}
