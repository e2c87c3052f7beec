using System;
using System.Runtime.Serialization;
using static System.String;

namespace IxbeRex.Util
{
    [DataContract]
    public struct Optional<T>
    {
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
            present = v != null;
            value = v;
        }
    }
}
