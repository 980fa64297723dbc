/*
 * Adds two lookups to any IDictionary: one returns a fallback when the key is absent, the other
 * creates and stores the value on first use. Both throw ArgumentNullException for a null
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace KRPC.Utils {
    public static class DictionaryExtensions {
        public static Value GetValueOrDefault<Key, Value>(
            this IDictionary<Key, Value> dictionary,
            Key key,
            Value defaultValue) {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            Value value;
            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static Value GetOrAdd<Key, Value>(
                this IDictionary<Key, Value> dictionary,
                Key key,
                Func<Key, Value> create) {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");
            if (create == null)
                throw new ArgumentNullException("create");

            Value value;
            if (!dictionary.TryGetValue(key, out value)) {
                // create runs only on a miss, and its result is stored even if it is null, so
                // later calls return it without calling create again.
                value = create(key);
                dictionary[key] = value;
            }
            return value;
        }
    }
}
