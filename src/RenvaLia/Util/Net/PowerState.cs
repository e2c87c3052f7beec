namespace RenvaLia.Util.Net
{
    /// <summary>
    /// The power events of Windows that the network tracker acts on, by their EventType in Win32_PowerManagementEvent.
    /// </summary>
    public enum PowerState
    {
        Undefined = 0,
        Suspended = 4,
        Resumed = 7
    }
}
