namespace WinClientCommon.InstallationSettings
{
    /// <summary>
    /// Tells whether a letter may name the drive.
    /// </summary>
    public interface IDriveLetterValidation
    {
        /// <returns>whether the text is one letter that may name the drive</returns>
        bool IsValidDriveLetter(string driveLetter);

        /// <returns>whether the letter is valid and no drive of the machine has it</returns>
        bool IsDriveLetterAvailable(char driveLetter);

        /// <returns>whether the letter, or the default one when none is given, is available</returns>
        bool IsDriveLetterAvailable(char? driveLetter);
    }
}
