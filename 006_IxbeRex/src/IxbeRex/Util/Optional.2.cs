using System;
using System.Net.NetworkInformation;

namespace IxbeRex.Util
{
    public static class Optional
    {
        public static Optional<V> ofNullable<V>(V value)
        {
            return OfNullable(value);
        }

        public static Optional<V> OfNullable<V>(V value)
        {
            return new Optional<V>(value);    
        }

        public static Optional<V> of<V>(V value)
        {
            return Of(value);
        }

        public static Optional<V> Of<V>(V value)
        {
            if (value == null)
            {
                throw new NullReferenceException();
            }
            return new Optional<V>(value);
        }

        public static Optional<V> empty<V>()
        {
            return Empty<V>();
        }

        public static Optional<V> Empty<V>()
        {
            return new Optional<V>();
        }
    }
}
