// Stand-in for the CBFS Connect driver (a device; see README, stubs/): the error that the driver's API throws.
using System;

namespace CBFS_Connect
{
    /// <summary>
    /// An error of the driver's API: a Windows error number (or the driver's own code) and its message.
    /// A callback handler may also throw it to fail the request with <see cref="ErrorCode"/>.
    /// </summary>
    public class ECBFSConnectError : Exception
    {
        public int ErrorCode { get; private set; }

        public ECBFSConnectError(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
            HResult = errorCode;
        }
    }
}
