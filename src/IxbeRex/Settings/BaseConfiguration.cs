namespace IxbeRex.Settings
{
    /// <summary>
    /// Base of the settings that are kept as a JSON file through <see cref="AppSettingsUtil"/>.
    /// </summary>
    public abstract class BaseConfiguration
    {
    }
}
