namespace RenvaLia.Sync
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using IxbeRex.Metrics;
    using IxbeRex.Util;
    using log4net;

    /// <summary>
    /// FolderDeleteOptimizer. Will synthesize operations that elide
    /// file deletions that are immediately followed by folder deletions.
    /// </summary>
    public class FolderDeleteOptimizer : Optimizer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FolderDeleteOptimizer));

        public FolderDeleteOptimizer()
        {

        }

        /// <summary>
        /// Optimize the journal entries, optimizing.
        /// </summary>
        /// <param name="entries">entries.</param>
        /// <param name="sinceLastMessage">Time since the last message was received.</param>
        /// <param name="report">report.</param>
        public void Optimize(
            IList<OptimizedEntry> entries,
            TimeSpan sinceLastMessage,
            MetricsReport report,
            bool canDeferMessages)
        {
            // Entries folded into a folder delete. They are removed from the list only after the
            // scan.
            List<OptimizedEntry> elided = new List<OptimizedEntry>();
            // Deletes and folder deletes seen since the last action of any other kind.
            List<OptimizedEntry> fileDeleteCandidates = new List<OptimizedEntry>();

            foreach (OptimizedEntry entry in entries)
            {
                switch (entry.Entry.Action)
                {
                    case Actions.Delete:
                        {
                            fileDeleteCandidates.Add(entry);
                        }

                        break;
                    // Only deletes that come before this folder delete can be folded into it.
                    case Actions.DeleteFolder:
                        {
                            // If all file level deletes, that precede a folder level
                            // delete, have a subpath with the folder path as a prefix,
                            // we can elide the file level deletes.
                            string folderPath = entry.Entry.CurrentPath;
                            List<OptimizedEntry> foundCandidatesForDeleteFolder = new List<OptimizedEntry>();

                            foreach (OptimizedEntry candidate in fileDeleteCandidates)
                            {
                                // Only direct children match, with case-sensitive equality:
                                // "a/b/x.txt" matches folder "a/b", not "a". Deeper paths fold in
                                // step by step, because each folder delete becomes a candidate
                                // itself.
                                string candidatePathDirName = Path.GetDirectoryName(candidate.Entry.CurrentPath);

                                if (candidatePathDirName.Equals(folderPath))
                                {
                                    foundCandidatesForDeleteFolder.Add(candidate);
                                    candidate.ElidedInto = Optional.of(Actions.DeleteFolder);
                                    entry.Elide(candidate);
                                    elided.Add(candidate);
                                }
                            }

                            // Clear candidates for deletion that were deleted by
                            // folder delete operations.
                            foreach (OptimizedEntry v in foundCandidatesForDeleteFolder)
                            {
                                // Removed so that one entry is folded into at most one folder
                                // delete.
                                fileDeleteCandidates.Remove(v);
                            }

                            // We want to keep track of this folder delete as well to
                            // elide subsequent deletes from it.
                            fileDeleteCandidates.Add(entry);
                        }

                        break;
                    // Any other action ends the run, so a delete is never folded across a
                    // different operation.
                    default:
                        {
                            // Any other action type breaks the chain of message
                            // accumulation that could result in this optimization.
                            fileDeleteCandidates.Clear();
                        }

                        break;
                }
            }

            // Need one pass over actual entries to elide operations
            // because entries with file operations may come before
            // their parent folder delete operation.
            foreach (OptimizedEntry entry in elided)
            {
                // Done outside the scan, because removing from entries while enumerating it would
                // invalidate the enumerator.
                entries.Remove(entry);
            }
        }
    }
}
