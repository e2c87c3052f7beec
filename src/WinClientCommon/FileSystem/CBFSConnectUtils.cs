/*
 * Reports whether three CBFS Connect modules are all installed for the given program by querying
 * each module's status and combining the three flags.
 */
using CBFS_Connect;

namespace WinClientCommon.FileSystem
{
    public static class CBFSConnectUtils
    {
        public static bool IsCBFSInstalled(string programName)
        {
            bool result1 = false;
            bool result2 = false;
            bool result3 = false;
            int installedVersion = 0;
            int requiredVersion = 0;
            CBFS_Connect.SERVICE_STATUS systemDriverStatus = new CBFS_Connect.SERVICE_STATUS();

            // Each call overwrites the shared version and driver-status outputs, so only the last
            // call's values remain, and the result ignores them.
            CBFS_Connect.CBFSConnect.GetModuleStatus(programName,
               2u,
               ref result1, ref installedVersion, ref requiredVersion, ref systemDriverStatus);

            CBFS_Connect.CBFSConnect.GetModuleStatus(programName,
               65536u,
               ref result2, ref installedVersion, ref requiredVersion, ref systemDriverStatus);

            CBFS_Connect.CBFSConnect.GetModuleStatus(programName,
               131072u,
               ref result3, ref installedVersion, ref requiredVersion, ref systemDriverStatus);

            // True only when all three flags are set; for example, true, true and false gives
            // false.
            return (result1 & result2 & result3);
        }
    }
}
