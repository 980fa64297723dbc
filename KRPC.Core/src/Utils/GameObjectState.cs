namespace KRPC.Utils
{
    /// <summary>
    /// How alive a game object is. A larger value is less alive: live, then dormant, then gone.
    /// Synonyms share a value, so states named differently by different objects compare equal.
    /// </summary>
    public enum GameObjectState
    {
        Active = 0,
        Alive = Active,
        Available = Active,
        Existent = Active,
        Exists = Active,
        Ready = Active,
        Singleton = Active,
        Paused = 1,
        Unloading = Paused,
        Removed = 2,
        Dead = Removed,
        Destroyed = Removed
    }

    /// <summary>
    /// An object that can report how alive the game object behind it is.
    /// </summary>
    public interface IGameObjectState
    {
        GameObjectState GameObjectState { get; }
    }
}
