/*
 * Lists the feature flags the feature manager knows, each pinned to an explicit number.
 * Configuration keys are matched against these member names, so renaming a member changes which
 * key controls it; in the HTTP fetcher a key with no matching member is logged and counted rather
 * than applied.
 */
namespace RenvaLia.FeatureManager.FeatureFetcher
{
    public enum FeatureName
    {
        /// <summary>
        /// The numbers run without gaps from 0 to 28.
        /// </summary>
        TempFileHandling = 0,
        BackupAndSync = 1,
        DeleteWhenMovingOverExistingFolder = 2,
        ExtendSaveConverterTimeout = 3,
        NetworkTrackerWmiEvent = 4,
        ReorderingUpdatesOptimizer = 5,
        PerformCreateDeleteOptimization = 6,
        UseDedupingJournal = 7,
        DisableImprovedUIUXLandingPage = 8,
        EnableSelectiveSync = 9,
        EnableSelectiveSyncWin = 10,
        SkipJournalProcessingOnStartup = 11,
        RecoverResourceWithNoMetadata = 12,
        CorrectFileNameCaseOnCBFSGetFileInfo = 13,
        PerformResourceNameValidation = 14,
        LimitPendingMetricCount = 15,
        UseAsyncFetchFolder = 16,
        OfflineSearch = 17,
        NewSearchApi = 18,
        RegisterSignalHandlers = 19,
        TransformFuseHiddenRenameToOperation = 20,
        SynthesizeMovesOnPlaceholders = 21,
        UploadDiagnosticCrashLogsOnStartup = 22,
        SkipFetchingConflictingResources = 23,
        PerformAllowedCharsValidation = 24,
        SetHandleDispatcherRequestProcessingFailureToThrow = 25,
        DisallowDelayOnFutureJounralEntries = 26,
        DoNotPreFillMetadataManagerCache = 27,
        UseTransactionalMetadataManager = 28
    }
}
