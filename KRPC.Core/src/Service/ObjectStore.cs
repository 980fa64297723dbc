using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.Utils;
using ObjectDestroyedException = KRPC.Service.KRPC.ObjectDestroyedException;

namespace KRPC.Service
{
    /// <summary>
    /// The class instances that clients know, by the ids they are passed as. Equal instances
    /// (the same game object) share one id.
    /// </summary>
    public sealed class ObjectStore
    {
        static ObjectStore instance;

        public static ObjectStore Instance {
            get {
                if (instance == null)
                    instance = new ObjectStore ();
                return instance;
            }
        }

        readonly Dictionary<object, ulong> ids = new Dictionary<object, ulong> ();
        readonly Dictionary<ulong, object> instances = new Dictionary<ulong, object> ();
        ulong nextId = 1;

        /// <summary>
        /// The id of an instance, added to the store if no equal instance is in it. Zero stands for
        /// null.
        /// </summary>
        public ulong AddInstance (object obj)
        {
            if (obj == null)
                return 0;
            ulong id;
            if (ids.TryGetValue (obj, out id))
                return id;
            id = nextId++;
            ids [obj] = id;
            instances [id] = obj;
            return id;
        }

        /// <summary>
        /// The instance with the given id; null for zero. Throws
        /// <see cref="ObjectDestroyedException"/> for an instance that has been swept, and
        /// <see cref="ArgumentException"/> for an id that was never given out.
        /// </summary>
        public object GetInstance (ulong id)
        {
            if (id == 0)
                return null;
            object obj;
            if (instances.TryGetValue (id, out obj))
                return obj;
            if (id < nextId)
                throw new ObjectDestroyedException ("The object with id " + id + " no longer exists");
            throw new ArgumentException ("No object has the id " + id);
        }

        /// <summary>
        /// Drop the instances whose game object is gone. A dormant one is kept.
        /// </summary>
        internal void Sweep ()
        {
            foreach (var entry in instances.ToList ()) {
                var state = entry.Value as IGameObjectState;
                if (state == null || !Gone (state))
                    continue;
                instances.Remove (entry.Key);
                ids.Remove (entry.Value);
            }
        }

        static bool Gone (IGameObjectState obj)
        {
            try {
                return obj.GameObjectState >= GameObjectState.Removed;
            } catch (ObjectDestroyedException) {
                return true;
            }
        }
    }
}
