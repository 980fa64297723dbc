// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour of the Unity engine: parts of a
// game object. A Behaviour can be switched off; a MonoBehaviour is script code that the engine
// calls each frame.
namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform {
            get { return gameObject.transform; }
        }

        /// <summary>
        /// Called once the component is on its game object, to add what it needs there.
        /// </summary>
        internal virtual void Added ()
        {
        }

        internal override void DestroyNow ()
        {
            gameObject.RemoveComponent (this);
            base.DestroyNow ();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
