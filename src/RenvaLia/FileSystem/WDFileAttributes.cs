/*
 * Holds file metadata as immutable Optional fields, so each attribute can be present or absent
 * independently. The fields are set once in the constructor and read directly. ToString joins them
 * into a single bracketed line.
 */
using IxbeRex.Util;
using System;

namespace RenvaLia.FileSystem
{

    // Small value object to represent the parts of file metadata fleshed out by this library
    public class WDFileAttributes
    {
        /// <summary>
        /// These fields are readonly and cannot change after construction; an unknown value is an
        /// Optional without a value rather than zero or DateTime.MinValue.
        /// </summary>
        public readonly Optional<Int64> Size;
        public readonly Optional<int> Flags;
        public readonly Optional<int> Mode;

        public readonly Optional<DateTime> CreationTime;
        public readonly Optional<DateTime> LastModifiedTime;
        public readonly Optional<DateTime> LastAccessedTime;
        public readonly Optional<DateTime> ChgTime;
        public readonly Optional<DateTime> BkupTime;

        /// <summary>
        /// Copies each argument into the field of the same position unchanged and does no checking
        /// or defaulting.
        /// </summary>
        public WDFileAttributes(
            Optional<Int64> size,
            Optional<int> flags,
            Optional<int> mode,
            Optional<DateTime> creationTime,
            Optional<DateTime> lastModifiedTime,
            Optional<DateTime> lastAccessedTime,
            Optional<DateTime> chgTime,
            Optional<DateTime> bkupTime)
        {
            this.Size = size;
            this.Flags = flags;
            this.Mode = mode;
            this.CreationTime = creationTime;
            this.LastModifiedTime = lastModifiedTime;
            this.LastAccessedTime = lastAccessedTime;
            this.ChgTime = chgTime;
            this.BkupTime = bkupTime;
        }

        public override String ToString()
        {
            // Each field is formatted through the Optional type's own string form, placed in order
            // as placeholders 0 to 7.
            return string.Format("[Size='{0}', Flags='{1}, Mode='{2}, CreationTime='{3}, LastModifiedTime='{4}', LastAccessedTime='{5}', ChgTime='{6}', BkupTime='{7}']",
                Size, Flags, Mode, CreationTime, LastModifiedTime, LastAccessedTime, ChgTime, BkupTime);
        }
    }
}
