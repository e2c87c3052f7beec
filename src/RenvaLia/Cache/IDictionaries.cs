using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLia.Cache
{
    /**
     * Utility methods for operating on <tt>IDictionary<K, V></tt> instances.
     */
    public static class IDictionaries
    {
        /**
         * Wraps an underlying <tt>dictionary</tt> with an <tt>IDictionary<K, V></tt> instance and applies the
         * <tt>converter</tt> to the keys passed to its operations.<br />
         *
         * @param dictionary The underlying dictionary;
         * @param converter The converter to apply;
         * @return A <tt>IDictionary<K, V></tt> instance that applies the converter to all external operations and delegates internal ones.
         */
        public static IDictionary<K, V> ConvertKeys<K, V>(IDictionary<K, V> dictionary, Converter<K, K> converter)
        {
            return new IDictionaryWrapper<K, V>(dictionary, converter);
        }

        /**
         * A wrapper implementing <tt>IDictionary<K, V></tt>.
         */
        private class IDictionaryWrapper<K, V> : IDictionary<K, V>
        {
            /** The wrapped dictionary */
            private IDictionary<K, V> inner;

            /** The converter */
            private Converter<K, K> k;

            /** Create a wrapper */
            public IDictionaryWrapper(IDictionary<K, V> inner, Converter<K, K> keyConverter)
            {
                this.inner = inner;
                this.k = keyConverter;
            }

            /**
             * Gets or sets the value associated with the converted key.
             */
            public V this[K key]
            {
                get
                {
                    return inner[k(key)];
                }

                set
                {
                    inner[k(key)] = value;
                }
            }

            public int Count { get => inner.Count; }

            /**
             * <p>
             * Returns <tt>true</tt> if this dictionary is read only.
             * </p>
             */
            public bool IsReadOnly { get => inner.IsReadOnly; }

            /**
             * <p>
             * Returns a view of the keys contained in the underlying dictionary.
             * </p>
             */
            public ICollection<K> Keys { get => inner.Keys; }

            /**
             * <p>
             * Returns a view of the values contained in the underlying dictionary.
             * </p>
             */
            public ICollection<V> Values { get => inner.Values; }

            public void Add(KeyValuePair<K, V> item)
            {
                inner.Add(new KeyValuePair<K, V>(k(item.Key), item.Value));
            }

            public void Add(K key, V value)
            {
                inner.Add(k(key), value);
            }

            public void Clear()
            {
                inner.Clear();
            }

            public bool Contains(KeyValuePair<K, V> item)
            {
                return inner.Contains(new KeyValuePair<K, V>(k(item.Key), item.Value));
            }

            /**
             * <p>
             * Returns <tt>true</tt> if this map contains a mapping for the specified key.
             * </p>
             *
             * @param key key whose presence in this map is to be tested
             * @return <tt>true</tt> if this map contains a mapping for the specified key
             */
            public bool ContainsKey(K key)
            {
                return inner.ContainsKey(k(key));
            }

            public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex)
            {
                inner.CopyTo(array, arrayIndex);
            }

            public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
            {
                return inner.GetEnumerator();
            }

            public bool Remove(KeyValuePair<K, V> item)
            {
                return inner.Remove(new KeyValuePair<K, V>(k(item.Key), item.Value));
            }

            public bool Remove(K key)
            {
                return inner.Remove(k(key));
            }

            public bool TryGetValue(K key, out V value)
            {
                return inner.TryGetValue(k(key), out value);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return inner.GetEnumerator();
            }
        }
    }
}
