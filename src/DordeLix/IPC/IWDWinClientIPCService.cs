using System.ServiceModel;

namespace DordeLix.IPC
{
    /// <summary>
    /// The drive's IPC contract with the operations of the Windows client.
    /// </summary>
    [ServiceContract(Namespace = "JaldaTec.IPC.InterProcessCommunication", Name = "Amazon WorkDocs Drive Communication Service")]
    public interface IWDWinClientIPCService : IWDIPCService
    {
        /// <summary>
        ///     Start the backup app and show its window.
        /// </summary>
        [OperationContract]
        void OpenBackupApp();

        /// <summary>
        ///     Open the drive in Windows Explorer.
        /// </summary>
        [OperationContract]
        void OpenDriveInExplorer();

        /// <summary>
        ///     Show the About window.
        /// </summary>
        [OperationContract]
        void ShowAboutWindow();

        /// <summary>
        ///     Show the landing window.
        /// </summary>
        [OperationContract]
        void ShowLandingWindow();
    }
}
