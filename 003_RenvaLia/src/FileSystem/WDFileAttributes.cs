/*
 * Immutable bundle of file metadata in which every attribute is Optional, so an unknown size or
 * time stays distinct from zero or a default date. The fields are readonly and set only by the
 * constructor, and ToString prints all eight in one bracketed line.
 */
using System;

using IxbeRex.Util;

namespace RenvaLia.FileSystem
{
    public class WDFileAttributes
    {
        /// <summary>
        /// Each field keeps the Optional exactly as passed, so a caller must check that a value is
        /// present before reading it.
        /// </summary>
        public readonly Optional<long> Size;
        public readonly Optional<int> Flags;
        public readonly Optional<int> Mode;
        public readonly Optional<DateTime> CreationTime;
        public readonly Optional<DateTime> LastModifiedTime;
        public readonly Optional<DateTime> LastAccessedTime;
        public readonly Optional<DateTime> ChgTime;
        public readonly Optional<DateTime> BkupTime;

        public WDFileAttributes(
            Optional<long> size,
            Optional<int> flags,
            Optional<int> mode, 
            Optional<DateTime> creationTime,
            Optional<DateTime> lastModifiedTime,
            Optional<DateTime> lastAccessedTime,
            Optional<DateTime> chgTime,
            Optional<DateTime> bkupTime
            )
        {
            Size = size;
            Flags = flags;
            Mode = mode;
            CreationTime = creationTime;
            LastModifiedTime = lastModifiedTime;
            LastAccessedTime = lastAccessedTime;
            ChgTime = chgTime;
            BkupTime = bkupTime;
        }

        public override string ToString()
        {
            // Values appear in constructor order, each formatted through its Optional's own
            // ToString.
            return String.Format("[Size='{0}', Flags='{1}, Mode='{2}, CreationTime='{3}, LastModifiedTime='{4}', LastAccessedTime='{5}', ChgTime='{6}', BkupTime='{7}']",
                this.Size, this.Flags, this.Mode, this.CreationTime, this.LastModifiedTime, this.LastAccessedTime, this.ChgTime, this.BkupTime);
        }
    }
}
