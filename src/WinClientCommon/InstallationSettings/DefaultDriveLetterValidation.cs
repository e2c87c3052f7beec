using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WinClientCommon.InstallationSettings
{
    /// <summary>
    /// The drive may take a letter from D to Z (A and B are the floppy drives, C the system's) that no drive of the
    /// machine has.
    /// </summary>
    public class DefaultDriveLetterValidation : IDriveLetterValidation
    {
        public static readonly DefaultDriveLetterValidation INSTANCE = new DefaultDriveLetterValidation(
            () => DriveInfo.GetDrives().Select(drive => drive.Name[0]));

        private readonly Func<IEnumerable<char>> takenDriveLetters;

        /// <param name="takenDriveLetters">the letters of the machine's drives</param>
        public DefaultDriveLetterValidation(Func<IEnumerable<char>> takenDriveLetters)
        {
            this.takenDriveLetters = takenDriveLetters;
        }

        public bool IsValidDriveLetter(string driveLetter)
        {
            return driveLetter != null && driveLetter.Length == 1 && char.ToUpperInvariant(driveLetter[0]) >= 'D'
                && char.ToUpperInvariant(driveLetter[0]) <= 'Z';
        }

        public bool IsDriveLetterAvailable(char driveLetter)
        {
            return IsValidDriveLetter(driveLetter.ToString())
                && !takenDriveLetters().Any(taken => char.ToUpperInvariant(taken) == char.ToUpperInvariant(driveLetter));
        }

        public bool IsDriveLetterAvailable(char? driveLetter)
        {
            return IsDriveLetterAvailable(driveLetter ?? WinClientConstants.DEFAULT_DRIVE_LETTER[0]);
        }
    }
}
