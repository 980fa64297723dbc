// Stand-in for UnityEngine.Transform of the Unity engine: the placement of a game object and its
// place in the parent/child hierarchy. The stand-in keeps world-space values only: its callers
// place objects in world space, so a parent's placement is not applied to its children.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform> ();

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        Transform parent;

        /// <summary>
        /// worldPositionStays has no effect, as the stand-in keeps world-space values only.
        /// </summary>
        public void SetParent (Transform newParent, bool worldPositionStays)
        {
            if (parent != null)
                parent.children.Remove (this);
            parent = newParent;
            if (newParent != null)
                newParent.children.Add (this);
        }
    }
}
