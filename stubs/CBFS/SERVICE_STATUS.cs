// Stand-in for the CBFS Connect driver (a device; see README, stubs/): the service state that GetModuleStatus reports.
namespace CBFS_Connect
{
    /// <summary>
    /// The state of the driver's Windows service, as <see cref="CBFSConnect.GetModuleStatus"/> reports it.
    /// </summary>
    public struct SERVICE_STATUS
    {
        public const uint SERVICE_STOPPED = 1;

        public uint dwCurrentState;
    }
}
