/*
 * Wraps Windows session, token and process APIs. Active session ids from a session enumeration can
 * be mapped to user names. A session id can be turned into a duplicated primary user token, which
 * is then used to start a program on that user's interactive desktop with the user's environment.
 * Other helpers look for an autostart shortcut in the per-user or common Startup folder, ask WMI
 * whether a named process belongs to a user, and read a token's SID as a string. Native failures
 * are reported as LauncherException with the Win32 error code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using log4net;

namespace WinClientCommon
{
    public static class ProcessUtilities
    {
        private static string USER_AUTOSTART_PATH_FORMAT =
            "{0}\\{1}\\AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs\\Startup\\WorkDocs Drive.lnk";

        private static string COMMON_AUTOSTART_PATH_FORMAT =
            "{0}\\Microsoft\\Windows\\Start Menu\\Programs\\Startup\\WorkDocs Drive.lnk";

        /// <summary>
        /// These are creation flags for CreateProcessAsUser. The block built by
        /// CreateEnvironmentBlock is Unicode, which is why CREATE_UNICODE_ENVIRONMENT is passed
        /// with it. CREATE_NEW_CONSOLE gives the child its own console.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint CREATE_NEW_CONSOLE = 0x00000010;
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;

        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private const uint START_INFO_WINDOW_SHOW = 5;

        private static string GetUserProfilesPath()
        {
            IntPtr outPath;
            // Any non-zero HRESULT is treated as failure. On success the shell allocates the path
            // string, so it is freed with FreeCoTaskMem right after it is copied into a managed
            // string.
            uint result = SafeNativeMethods.SHGetKnownFolderPath(new Guid("0762D272-C50A-4BB0-A382-697DCD729B80"), 0,
                IntPtr.Zero, out outPath);
            if (result != 0)
            {
                throw new LauncherException(string.Format("SHGetKnownFolderPath returned error code {0}", result));
            }
            string returnPath = Marshal.PtrToStringUni(outPath);
            Marshal.FreeCoTaskMem(outPath);
            return returnPath;
        }

        private enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3
        }

        private enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public Int32 Attributes;
        }

        private struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        /// <summary>
        /// On success, the token's user SID is copied into a new HGlobal block, and the caller must
        /// free it with FreeHGlobal. When GetTokenInformation fails, the method returns false and
        /// SID stays zero.
        /// </summary>
        private static bool TokenToSID(IntPtr token, out IntPtr SID)
        {
            bool retVal;
            TOKEN_USER tokUser;
            const int bufLength = 256;
            IntPtr tu = Marshal.AllocHGlobal(bufLength);
            SID = IntPtr.Zero;
            try
            {
                int cb = bufLength;
                retVal = NativeMethods.GetTokenInformation(
                    token,
                    NativeMethods.TOKEN_INFORMATION_CLASS.TokenUser,
                    tu, cb, ref cb);
                if (retVal)
                {
                    tokUser = (TOKEN_USER) Marshal.PtrToStructure(tu, typeof (TOKEN_USER));
                    // A SID is 8 bytes (revision, sub-authority count and a 6-byte authority) plus
                    // 4 bytes per sub-authority, and byte 1 holds the count. For example, 5
                    // sub-authorities give 8 + 20 = 28 bytes.
                    int sidLength = 8 + 4 * Marshal.ReadByte(tokUser.User.Sid, 1);
                    byte[] sidBytes = new byte[sidLength];
                    // The SID is copied out because it lies inside tu, which the finally block
                    // frees.
                    Marshal.Copy(tokUser.User.Sid, sidBytes, 0, sidLength);
                    SID = Marshal.AllocHGlobal(sidLength);
                    Marshal.Copy(sidBytes, 0, SID, sidLength);
                }

                return retVal;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(tu);
            }
        }

        /// <summary>
        /// Returns null when the query fails or the name is empty. The reported length includes the
        /// terminating null, so a length of 1 means an empty string.
        /// </summary>
        public static string GetUsernameBySessionId(uint sessionId)
        {
            IntPtr buffer;
            int stringLength;
            string leadUsername = null;
            if (SafeNativeMethods.WTSQuerySessionInformation(IntPtr.Zero, sessionId,
                SafeNativeMethods.WtsInfoClass.WTSUserName, out buffer,
                out stringLength) && stringLength > 1)
            {
                leadUsername = Marshal.PtrToStringAnsi(buffer);
                SafeNativeMethods.WTSFreeMemory(buffer);
            }
            return leadUsername;
        }

        public static bool HasWorkDriveAutoStartShortcut(string userName)
        {
            string userAutoStartPath = string.Format(CultureInfo.InvariantCulture, USER_AUTOSTART_PATH_FORMAT,
                GetUserProfilesPath(), userName);

            string commonAutoStartPath = string.Format(CultureInfo.InvariantCulture, COMMON_AUTOSTART_PATH_FORMAT,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));


            // A shortcut in either the per-user or the all-users Startup folder counts.
            return File.Exists(userAutoStartPath) || File.Exists(commonAutoStartPath);
        }

        public static ICollection<uint> GetActiveSessions()
        {
            ICollection<uint> sessionsIdSet = new List<uint>();
            IntPtr recordsPointer = IntPtr.Zero;
            uint count = 0;
            // Enumerates the sessions on the local server (the zero handle), passing reserved
            // value 0 and version 1. The records come back as one contiguous array of count
            // structs.
            if (SafeNativeMethods.WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, default(uint), 1, ref recordsPointer,
                ref count) != 0)
            {
                int dataSize = Marshal.SizeOf(typeof (WTS_SESSION_INFO));
                IntPtr currentRecord = recordsPointer;

                for (int i = 0; i < count; i++)
                {
                    var sessionInfo = (WTS_SESSION_INFO) Marshal.PtrToStructure(currentRecord, typeof (WTS_SESSION_INFO));
                    // Advancing by the marshalled struct size walks the array. Every record is
                    // read, but only active sessions with a valid id are kept.
                    currentRecord += dataSize;
                    if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive
                        && sessionInfo.SessionID != INVALID_SESSION_ID)
                    {
                        sessionsIdSet.Add(sessionInfo.SessionID);
                    }
                }
            }

            SafeNativeMethods.WTSFreeMemory(recordsPointer);

            return sessionsIdSet;
        }

        /// <summary>
        /// The caller owns the primary token written to phUserToken and must close it. The
        /// intermediate token from WTSQueryUserToken is closed here once it has been duplicated.
        /// </summary>
        private static void GetSessionToken(uint activeSessionId, ref IntPtr phUserToken)
        {
            var phUserTokenDup = IntPtr.Zero;
            uint response = SafeNativeMethods.WTSQueryUserToken(activeSessionId, ref phUserTokenDup);
            // The last error is captured right after each native call, because the calls that
            // follow can overwrite it.
            int error = Marshal.GetLastWin32Error();
            if (response != 0)
            {
                // The token is duplicated as a primary token because CreateProcessAsUser requires
                // one.
                bool result = NativeMethods.DuplicateTokenEx(phUserTokenDup,
                    default(uint),
                    IntPtr.Zero, (int) SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                    (int) TOKEN_TYPE.TokenPrimary, ref phUserToken);
                error = Marshal.GetLastWin32Error();
                NativeMethods.CloseHandle(phUserTokenDup);
                if (!result)
                {
                    throw new LauncherException(string.Format("DuplicateTokenEx failed. Error code {0}", error));
                }
            }
            else
            {
                throw new LauncherException(string.Format("WTSQueryUserToken failed. Error code {0}", error));
            }
        }

        public static void StartProcessAsUser(uint sessionId, string appPath)
        {
            IntPtr hUserToken = IntPtr.Zero;
            var startInfo = new NativeMethods.STARTUPINFO();
            var procInfo = new NativeMethods.PROCESS_INFORMATION();
            var envBlockPtr = IntPtr.Zero;

            startInfo.cb = Marshal.SizeOf(typeof (NativeMethods.STARTUPINFO));

            try
            {
                // From here on, the finally block below owns hUserToken. It closes the token,
                // destroys the environment block and closes the child's process and thread
                // handles, so the child runs without this method keeping any of its handles.
                GetSessionToken(sessionId, ref hUserToken);
                startInfo.wShowWindow = START_INFO_WINDOW_SHOW;
                startInfo.lpDesktop = "winsta0\\default";
                if (!NativeMethods.CreateEnvironmentBlock(ref envBlockPtr, hUserToken, false))
                {
                    var createEnvError = Marshal.GetLastWin32Error();
                    throw new LauncherException(string.Format(
                        "StartProcessAsCurrentUser: CreateEnvironmentBlock failed. Error code {0}",
                        createEnvError));
                }

                // appPath is passed as the application name with no command line, so the program
                // receives no arguments.
                if (!NativeMethods.CreateProcessAsUser(hUserToken,
                    appPath,
                    null,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    CREATE_NEW_CONSOLE | CREATE_UNICODE_ENVIRONMENT,
                    envBlockPtr,
                    null,
                    ref startInfo,
                    out procInfo))
                {
                    var createProcessError = Marshal.GetLastWin32Error();
                    throw new LauncherException(string.Format(
                        "StartProcessAsCurrentUser: CreateProcessAsUser failed.  Error code: {0}",
                        createProcessError));
                }
            }
            finally
            {
                NativeMethods.CloseHandle(hUserToken);
                if (envBlockPtr != IntPtr.Zero)
                {
                    NativeMethods.DestroyEnvironmentBlock(envBlockPtr);
                }

                NativeMethods.CloseHandle(procInfo.hThread);
                NativeMethods.CloseHandle(procInfo.hProcess);
            }
        }

        public static bool IsProcessOwnedByUser(string processName, string userName)
        {
            if (userName == null)
            {
                return false;
            }

            // The process name is placed inside a double-quoted WQL literal, so EscapeWqlString
            // escapes it first.
            using (var searchProcess =
                new ManagementObjectSearcher("Select * from Win32_Process Where Name = \"" + EscapeWqlString(processName) + "\""))
            {
                using (ManagementObjectCollection processList = searchProcess.Get())
                {
                    foreach (ManagementObject mo in processList)
                    {
                        using (mo)
                        {
                            var argList = new[] { string.Empty, string.Empty };
                            // GetOwner returns 0 on success and fills the first array slot with
                            // the user name and the second with the domain. Only the user name is
                            // compared, using ordinal case-sensitive Equals, so the same name in
                            // another domain also matches.
                            if (Convert.ToInt32(mo.InvokeMethod("GetOwner", argList)) == 0)
                            {
                                if (userName.Equals(argList[0]))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        private static string EscapeWqlString(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Each backslash becomes two backslashes, and each double quote becomes a backslash
            // followed by a quote.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Closes the token handle it is given in every case, so the caller must not use or close
        /// that handle afterwards. Returns null when the SID cannot be read.
        /// </summary>
        public static string GetSIDByToken(IntPtr token)
        {
            IntPtr pSID;
            string strSid = null;

            try
            {
                if (TokenToSID(token, out pSID))
                {
                    NativeMethods.ConvertSidToStringSid(pSID, ref strSid);
                    Marshal.FreeHGlobal(pSID);
                }
            }
            finally
            {
                NativeMethods.CloseHandle(token);
            }

            return strSid;
        }

        /// <summary>
        /// The members take the values 0 to 9 in declaration order, and only WTSActive (0) is
        /// tested in GetActiveSessions.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// The field order and types define the record layout, because Marshal.SizeOf of this
        /// struct is the step used to walk the enumerated array.
        /// </summary>
        private struct WTS_SESSION_INFO
        {
            public readonly uint SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public readonly string pWinStationName;

            public readonly WTS_CONNECTSTATE_CLASS State;
        }
    }

    internal class LauncherException : Exception
    {
        public LauncherException(string message) : base(message)
        {
        }
    }
}
