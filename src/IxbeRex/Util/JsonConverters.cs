/*
 * Newtonsoft converter that ties every type assignable to forType to one fixed instance. Reading
 * consumes the JSON value and returns that instance, and writing always emits null.
 */
using System;
using Newtonsoft.Json;
using static IxbeRex.Util.Objects;

namespace IxbeRex.Util
{
    public static class JsonConverters
    {
        public static JsonConverter forSingleton<T>(Type forType, T instance)
        {
            return new SingletonJsonConverter<T>(forType, instance);
        }
    }


    class SingletonJsonConverter<T> : JsonConverter
    {
        private readonly Type forType;
        private readonly T instance;

        public SingletonJsonConverter(Type forType, T instance)
        {
            // The instance's run-time type must be assignable to forType, otherwise Require throws
            // ArgumentException. A null instance throws on GetType.
            Require(instance.GetType(), forType.IsAssignableFrom);
            this.forType = forType;
            this.instance = instance;
        }

        public override bool CanConvert(Type objectType)
        {
            return forType.IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reads the whole JSON value and discards it so the reader moves past it and the
            // surrounding read stays aligned.
            serializer.Deserialize(reader);
            return instance;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, null);
        }
    }
}
