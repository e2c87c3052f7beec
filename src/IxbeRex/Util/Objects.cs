using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxbeRex.Util
{
    public static class Objects
    {
        public static string RequireNonEmpty(String param)
        {
            // Null and zero-length strings fail, but whitespace-only strings pass.
            return Require(param, p => p != null && p.Length > 0);
        }

        public static T RequireNonNull<T>(T param)
        {
            return Require(param, p => p != null);
        }

        /// <summary>
        /// Returns param unchanged so checks can be used inline in assignments. A failed condition
        /// throws ArgumentException with no message.
        /// </summary>
        public static T Require<T>(T param, Func<T, bool> condition)
        {
            if (!condition(param))
            {
                throw new ArgumentException();
            }

            return param;
        }

        public static Func<T, bool> Not<T>(Func<T, bool> condition)
        {
            return param => !condition(param);
        }

        /// <summary>
        /// The IEnumerable.SequenceEqual does not work for null parameters, where
        /// null should be a valid object.
        /// </summary>
        /// <typeparam name="T">The type of both lists.</typeparam>
        /// <param name="left">Left list.</param>
        /// <param name="right">Right list.</param>
        /// <returns>True if lists refer to same object OR both lists have same element count and same
        /// elements at every index, and false otherwise.</returns>
        public static bool AreEqual<T>(IEnumerable<T> left, IEnumerable<T> right)
        {
            // Reference check first, so two nulls count as equal.
            if (left == right)
            {
                return true;
            }

            // Exactly one side is null here, and SequenceEqual would throw on it.
            if (left == null || right == null)
            {
                return false;
            }

            return left.SequenceEqual(right);
        }

        /// <summary>
        /// Adopted from Java Map.toString
        /// </summary>
        public static String ToString<K,V>(IDictionary<K,V> parameters)
        {           
            IList<string> forDisplay = new List<string>();
            foreach (var param in parameters)
            {
                forDisplay.Add(param.Key + " => " + param.Value);
            }
            // Two entries with keys a and b and values 1 and 2 give "[a => 1, b => 2]", in
            // enumeration order.
            return "[" + String.Join(", ", forDisplay) + "]";
        }

        public static string ToString<V>(params V[] parameters)
        {
            var result = new StringBuilder();
            foreach (var param in parameters)
            {
                // No separator is added. A null element appends nothing.
                result.Append(param);
            }
            return result.ToString();
        }

    }
}
