namespace IxbeRex.AutoUpdate.InstallerValidation
{
    /// <summary>
    /// This contains the utilities to validate whether the installer downloaded is valid or not.
    /// </summary>
    public interface IInstallerValidator
    {
        /// <summary>
        /// This returns nothing, so a failed check can reach the caller only by throwing.
        /// </summary>
        void Validate(string installerPath);
    }
}
