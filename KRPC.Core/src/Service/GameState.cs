using KRPC.Utils;

namespace KRPC.Service
{
    /// <summary>
    /// Changes of the game's state that the object store follows.
    /// </summary>
    public static class GameState
    {
        /// <summary>
        /// The number of times a saved game has been loaded.
        /// </summary>
        internal static uint Loads { get; private set; }

        /// <summary>
        /// Whether a sweep of the object store is due, because a saved game was loaded.
        /// </summary>
        public static bool SweepPending { get; private set; }

        /// <summary>
        /// A saved game has been loaded: the objects of the old game may be gone.
        /// </summary>
        public static void Changed ()
        {
            Loads++;
            SweepPending = true;
        }

        /// <summary>
        /// Drop the objects that are gone from the object store.
        /// </summary>
        public static void Sweep ()
        {
            SweepPending = false;
            ObjectStore.Instance.Sweep ();
        }
    }
}
