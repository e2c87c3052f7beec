using System.Collections.Generic;
using System.Linq;

namespace IxbeRex.Util
{
    public static class Collections
    {
        public static bool IsNullOrEmpty<T>(IEnumerable<T> collection)
        {
            return collection == null || !collection.Any();
        }

        /// <returns>a new dictionary with the entries of all the given ones; a later entry replaces an earlier one</returns>
        public static IDictionary<K, V> Merge<K, V>(params IDictionary<K, V>[] dictionaries)
        {
            var result = new Dictionary<K, V>();
            foreach (var dictionary in dictionaries.Where(d => d != null))
            {
                foreach (var entry in dictionary)
                {
                    result[entry.Key] = entry.Value;
                }
            }
            return result;
        }

        /// <returns>the items, comma separated, in brackets</returns>
        public static string ToString<T>(IEnumerable<T> collection)
        {
            return "[" + string.Join(", ", collection) + "]";
        }
    }
}
