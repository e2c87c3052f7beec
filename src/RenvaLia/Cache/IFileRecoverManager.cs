using RenvaLia.Cache.Model;
using RenvaLia.Search;
using RenvaLia.StatusMonitor;
using RenvaLia.Util;

using IxbeRex.Cache;
using IxbeRex.Metrics;
using IxbeRex.Util;

using log4net;
using log4net.Appender;

namespace RenvaLia.Cache
{
    /// <summary>
    /// A RecoveryReason is a classification of how a RecoverLocalFile request was made - i.e. what was doing the recovery
    /// and perhaps why it needed to be recovered.
    /// </summary>
    public enum RecoveryReason
    {
        UploadDocument,
        MoveOrRenameDocument,
        MoveOrRenameRecoveredDocument,
        RecoveryJournal,
        // This metadata was deleted either programmatically, or within workdocsdir, or using fileRecover.exe
        // but the file still exists
        MissingMetadata,

        RecoveryJournalOnLogout
    }

    public interface IFileRecoverManager
    {
        bool RecoverLocalFile(string relativePath, long fileId,
                              RecoveryReason recoveryReason, Optional<object> failureReason);
        bool RecoverLocalFile(string relativePath, long fileId, Optional<string> recoveredDirectoryPrefix,
                              RecoveryReason recoveryReason, Optional<object> failureReason);
        void RecoverAllLocalOnlyFiles();
    }
}
