using System;
using IxbeRex.SystemProperties;
using Microsoft.Win32;

namespace WinClientCommon
{
    /// <summary>
    /// Constants of the Windows programs: the system they run on, for their metrics.
    /// </summary>
    public static class WinClientConstants
    {
        public const SystemType SYSTEM_TYPE = SystemType.PC;

        public static readonly string OS_VERSION = Environment.OSVersion.Version.ToString();

        /// <summary>
        /// The release key of the .NET Framework 4.5 or later that is installed; 0 if there is none.
        /// </summary>
        public static readonly int DOT_NET_VERSION = ReadDotNetReleaseKey();

        private static int ReadDotNetReleaseKey()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                return key?.GetValue("Release") as int? ?? 0;
            }
        }
    }
}
