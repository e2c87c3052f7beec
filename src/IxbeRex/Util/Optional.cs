/*
 * Immutable value-type Optional whose presence is fixed when it is built: non-null means present.
 * The default struct, which is what Empty returns, is absent. The static Optional class holds the
 * factories, and its lowercase names only forward to the capitalised ones.
 */
using System;
using System.Runtime.Serialization;
using static System.String;
using System.Net.NetworkInformation;

namespace IxbeRex.Util
{
    [DataContract]
    public struct Optional<T>
    {
        /// <summary>
        /// Both fields carry DataMember, so presence and value round-trip through data-contract
        /// serialization.
        /// </summary>
        [DataMember]
        private readonly bool present;
        [DataMember]
        private readonly T value;

        public bool HasValue
        {
            get { return present; }
        }

        public T Value
        {
            get
            {
                if (present)
                {
                    return value;
                }

                // Reading Value of an empty Optional throws, so callers check HasValue or use
                // ValueOrDefault.
                throw new NullReferenceException();
            }
        }

        public T ValueOrDefault()
        {
            return ValueOrDefault(default(T));
        }

        public T ValueOrDefault(T defaultValue)
        {
            if (present)
            {
                return value;
            }
            return defaultValue;
        }

        public void IfPresent(Action<T> action)
        {
            if (HasValue)
            {
                action(Value);
            }
        }

        /// <summary>
        /// A null result from the function gives an empty Optional rather than a present null.
        /// </summary>
        public Optional<V> IfPresent<V>(Func<T, V> action)
        {
            if (HasValue)
            {
                return Optional.OfNullable(action(Value));
            }
            return Optional.Empty<V>();
        }

        public override string ToString()
        {
            if (!HasValue)
            {
                return "Optional.empty";
            }

            return "Optional.Of(" + Value + ")";
        }

        internal Optional(T v)
        {
            // For non-nullable value types this is always true, so an Optional<int> holding 0
            // counts as present.
            present = v != null;
            value = v;
        }
    }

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

        /// <summary>
        /// Unlike OfNullable, a null argument throws NullReferenceException instead of giving an
        /// empty Optional.
        /// </summary>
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
