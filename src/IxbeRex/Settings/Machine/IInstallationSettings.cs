namespace IxbeRex.Settings.Machine
{
    public interface IInstallationSettings
    {
        string SiteId { get; }
        string DriveLetter { get; }
        bool BlockAutoUpdate { get; }
    }

    /// <summary>
    /// Each member is re-declared with new to add a setter. Through the base type the same values
    /// stay read-only.
    /// </summary>
    public interface IWriteableInstallationSettings : IInstallationSettings
    {
        new string SiteId { get; set; }
        new string DriveLetter { get; set; }
        new bool BlockAutoUpdate { get; set; }

        /// <summary>
        /// Resets the values of the install settings to empty.
        /// </summary>
        void Reset();
    }
}
