/*
 * Looks up a key by walking ConsData cells from the head and returning the value id of the first
 * cell whose key matches. When the walk reaches a non-cons map, that map answers the lookup
 * itself. ContainsKey uses the same walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaneren.UI.State
{
    using Quaneren.UI.State.Extensions;

    public static partial class ListMap<K,V>
    {
        private partial class ConsData
        {
            public Id<V>? Lookup(K key)
            {
                IPersistentMap<K,V> t = this;
                while (t is ConsData)
                {
                    var c = t as ConsData;
                    // The cell nearest the head wins over any later cell with the same key.
                    if (c.value.Key.Equals(key))
                    {
                        return c.value.Value.Id();
                    }
                    t = c.tail;
                }
                return t.Lookup(key);
            }

            public bool ContainsKey(K key)
            {
                return Lookup(key).HasValue;
            }
        }
    }
}
