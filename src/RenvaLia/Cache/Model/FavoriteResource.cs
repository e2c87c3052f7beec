/*
 * Immutable favorite record holding a resource id, a ResourceType and a path; Newtonsoft.Json
 * writes the type as its enum name. Equality and hash code use Id alone, so favorites with the
 * same id but a different type or path compare equal.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenvaLia.Cache.Model
{
    public class FavoriteResource
    {
        public readonly string Id;

        [JsonConverter(typeof(StringEnumConverter))]
        public readonly ResourceType Type;

        public readonly string Path;

        public FavoriteResource(string id, ResourceType type, string path)
        {
            this.Id = id;
            this.Type = type;
            this.Path = path;
        }

        public override string ToString()
        {
            return $"[Id='{this.Id}', Type='{this.Type}', Path='{this.Path}']";
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var other = obj as FavoriteResource;
            return other != null && this.Id == other.Id;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }
    }
}
