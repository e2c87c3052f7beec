/*
 * Lists system kinds with lowercase Descriptions; StringEnumConverter makes JSON carry member
 * names such as WS instead of numbers.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IxbeRex.SystemProperties
{
    /// <summary>
    /// System types enum.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SystemType
    {
        [Description("workspaces")]
        WS,
        [Description("windows")]
        PC,
        [Description("mac")]
        MAC,
        [Description("linux")]
        LINUX
    }
}
