/*
 * Decides whether backup counts as offline. It first checks the locally stored backup-enabled
 * flag, then a string of unavailable reasons fetched over IPC. An IPC failure is also treated as
 * offline.
 */
using System;
using log4net;
using Amazon.Workdocs.Drive.Backup.MyBackupStatus;
using DordeLix.IPC;
using IxbeRex.IPC.Client;
using Amazon.Workdocs.Drive.Backup.Database;

namespace Amazon.Workdocs.Drive.Backup.Application
{
    class ApplicationStatusManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationStatusManager));
        IIPCOperationInvoker<IWDIPCService> ipcOperationInvoker;
        
        public ApplicationStatusManager(IIPCOperationInvoker<IWDIPCService> ipcOperationInvoker)
        {
            this.ipcOperationInvoker = ipcOperationInvoker;
        }

        public bool IsBackupInOfflineMode()
        {
            bool isOne;
            // The context is disposed before the IPC call, so a disabled flag returns early
            // without any IPC traffic.
            using (var backupContext = DatabaseManager.GetConnection())
            {
                BackupStatusManager notificationStatusMgr = new BackupStatusManager(backupContext);
                if (notificationStatusMgr.GetBackupStatus() == false)
                    return true;
            }

            // isOne stays false unless the IPC call succeeds. So a thrown exception, including one
            // from reading Length on a null string, yields offline. Example: "" gives isOne true
            // and returns false, while "x" returns true.
            isOne = false;
            try
            {
                string reasons = ipcOperationInvoker.InvokeIpcServer<string>(ipc => ipc.GetUnavailableReasons());
                isOne = reasons.Length <= 0;
            }
            catch( Exception e)
            {
                Log.Error("Error Occured while Fetching Unavailable Reasons from IPC - ", e);
            }            

            return !isOne;
        }
    }
}
