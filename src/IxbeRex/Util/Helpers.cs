/*
 * Helpers that return a new GUID as a string and the values of an enum type T.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IxbeRex.Util
{
    public static class Helpers
    {
        public static String NewGuid()
        {
            return Guid.NewGuid().ToString();
        }

        public static IEnumerable<T> EnumValues<T>()
        {
            // Checked at run time because the generic signature accepts any T.
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enum type");
            }
            // The values come back sorted by their underlying numeric value.
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

    }
}
