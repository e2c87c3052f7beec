/*
 * Marks repeated uploads of a path as complete, keeping only the first upload of each path within
 * a run of UPLOAD entries.
 */
using System;
using System.Collections.Generic;
using Amazon.Workdocs.Drive.Backup.Config;
using Amazon.Workdocs.Drive.Backup.DataModel;
using Amazon.Workdocs.Drive.Backup.DAO;
using Amazon.Workdocs.Drive.Backup.QueueManager;
using log4net;
using System.Management;
using DordeLix.IPC;
using IxbeRex;
using IxbeRex.IPC.Client;

namespace Amazon.Workdocs.Drive.Backup.QueueProcessors
{
    class CommonQueueProcessor
    {
        virtual internal void DedupeConsecutiveUploads(IGenericQueueEntry[] array)
        {
            ISet<string> processed = new HashSet<string>();
            foreach(var item in array)
            {
                // Any other action ends the run and clears the seen paths. Example: UPLOAD a,
                // UPLOAD a, DELETE a, UPLOAD a marks only the second entry complete; paths match
                // case-sensitively.
                if (item.Action != "UPLOAD")
                {
                    processed.Clear();
                } else if (processed.Contains(item.FilePath))
                {
                    Log.Info($"Deduping upload at path: {item.FilePath}");
                    item.IsComplete = true;
                } else
                {
                    processed.Add(item.FilePath);
                }
            }
        }

        static readonly ILog Log = LogManager.GetLogger(typeof(CommonQueueProcessor));
    }
}
