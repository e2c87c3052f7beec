/*
 * Sealed exception for disk space failures that wraps the triggering IOException, records which
 * part of the program ran short, and copies the IOException's HResult.
 */
using System;
using System.IO;
using IxbeRex.Util;

namespace IxbeRex.Exceptions
{
    public sealed class LowDiskSpaceException : Exception
    {
        public LowDiskSpaceFailureSource FailureSource { get; private set; }
        public LowDiskSpaceException(LowDiskSpaceFailureSource source, String msg, IOException cause) : base(msg, Objects.RequireNonNull(cause)) {
            // Copying HResult lets callers that check error codes see the original I/O code on
            // this wrapper.
            HResult = cause.HResult;
            FailureSource = source;
        }
    }
}
