/*
 * Tracks each object together with the client whose call added it. It removes objects by object,
 * by owning client or all at once, calls the removed callback for each one, and sweeps the game
 * state when anything was removed. The disconnect handler is attached on the first Add and drops
 * the disconnecting client's entries.
 */
using System;
using System.Collections.Generic;
using KRPC.Server;

namespace KRPC.KSA.Utils
{
    /// <summary>
    /// Objects owned by clients, removed when their owning client disconnects
    /// </summary>
    sealed class ClientObjects<T> where T : class
    {
        sealed class Entry
        {
            public T Object;
            public IClient Owner;
        }

        readonly Action<T> removed;
        readonly List<Entry> entries = new List<Entry> ();
        bool subscribed;

        public ClientObjects (Action<T> removed)
        {
            this.removed = removed;
        }

        public int Count => entries.Count;

        public T this[int index] => entries[index].Object;

        public TObject Add<TObject> (TObject obj) where TObject : T
        {
            // The flag keeps each instance to a single disconnect handler, however many objects
            // are added.
            if (!subscribed) {
                Core.Instance.OnClientDisconnected += (s, e) => RemoveAll (x => x.Owner == e.Client);
                subscribed = true;
            }
            entries.Add (new Entry {
                Object = obj,
                Owner = Service.CallContext.Client,
            });
            return obj;
        }

        public void Remove (T obj)
        {
            RemoveAll (x => x.Object == obj);
        }

        public void Clear (bool clientOnly)
        {
            var client = Service.CallContext.Client;
            // With clientOnly false the predicate matches every entry, and with true it matches
            // only the calling client's entries.
            RemoveAll (x => !clientOnly || x.Owner == client);
        }

        void RemoveAll (Predicate<Entry> match)
        {
            var removedCount = entries.RemoveAll (x => {
                if (!match (x))
                    return false;
                removed (x.Object);
                return true;
            });
            // Skips the sweep when nothing matched.
            if (removedCount > 0)
                Service.GameState.Sweep ();
        }
    }
}
