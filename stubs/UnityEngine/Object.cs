// Stand-in for UnityEngine.Object of the Unity engine: the base of everything the engine owns.
// As in the engine, a destroyed object compares equal to null. The engine defers Destroy to the
// end of the frame; this stand-in destroys at once, which its callers allow for.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object> ();

        bool destroyed;

        public Object ()
        {
            live.Add (this);
        }

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destroying null does nothing, as in the engine.
        /// </summary>
        public static void Destroy (Object obj)
        {
            if (obj != null)
                obj.DestroyNow ();
        }

        public static void DestroyImmediate (Object obj)
        {
            Destroy (obj);
        }

        /// <summary>
        /// A copy of the original, as a new object.
        /// </summary>
        public static T Instantiate<T> (T original) where T : Object
        {
            return (T)original.Copy ();
        }

        /// <summary>
        /// The objects of type T that are not destroyed, oldest first.
        /// </summary>
        public static T[] FindObjectsOfType<T> () where T : Object
        {
            return live.OfType<T> ().ToArray ();
        }

        /// <summary>
        /// Only the kinds of object that the callers copy (meshes) override this.
        /// </summary>
        internal virtual Object Copy ()
        {
            throw new NotSupportedException ("The stand-in cannot copy a " + GetType ().Name);
        }

        internal virtual void DestroyNow ()
        {
            destroyed = true;
            live.Remove (this);
        }

        static Object Alive (Object obj)
        {
            return ReferenceEquals (obj, null) || obj.destroyed ? null : obj;
        }

        public static bool operator == (Object x, Object y)
        {
            return ReferenceEquals (Alive (x), Alive (y));
        }

        public static bool operator != (Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals (object other)
        {
            return (other == null || other is Object) && this == (Object)other;
        }

        public override int GetHashCode ()
        {
            return base.GetHashCode ();
        }
    }
}
