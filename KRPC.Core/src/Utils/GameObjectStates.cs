/*
 * Picks the less or more alive of two GameObjectState values by numeric order: LeastAlive returns
 * the larger value and MostAlive the smaller, which requires larger values to mean less alive.
 */
namespace KRPC.Utils {
    public static class GameObjectStates {
        public static GameObjectState LeastAlive (this GameObjectState state, GameObjectState other) {
            return state > other ? state : other;
        }

        public static GameObjectState MostAlive (this GameObjectState state, GameObjectState other) {
            return state < other ? state : other;
        }
    }
}
