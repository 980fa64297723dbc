/*
 * Holds the getter and setter delegates for one member, as built by Accessor.Field; Set is null
 * when the member is not writable.
 */
using System;
namespace KRPC.Utils {
    public sealed class Field<TInstance,TValue> {
        public Field(Func<TInstance,TValue> get, Action<TInstance,TValue> set) {
            Get = get;
            Set = set;
        }

        public Func<TInstance,TValue> Get { get; private set; }

        public Action<TInstance,TValue> Set { get; private set; }
    }
}
