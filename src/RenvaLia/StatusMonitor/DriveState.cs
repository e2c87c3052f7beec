/*
 * Sync states, serialized to JSON as their names rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenvaLia.StatusMonitor
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DriveState
    {
        UpToDate,
        Syncing,
        Error
    }
}
