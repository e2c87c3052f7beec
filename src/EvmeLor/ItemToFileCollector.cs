/*
 * Buffers text lines in memory and hands full batches to one background task, which appends them
 * to numbered files. Start must come first, because it creates the queue and the writer task that
 * Add and Stop use. Stop flushes what is left, sends a null-key marker and waits for the writer to
 * finish. A new file starts once the lines sent to the current one reach MaxFileItemCount.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace EvmeLor
{
    /// <summary>
    /// Collects items in memory and writes them in batches to a series of numbered files.
    /// </summary>
    public class ItemToFileCollector : IDisposable
    {
        /// <summary>
        /// Swapped for a new list on each flush, so the queued list is no longer touched by Add.
        /// </summary>
        private IList<string> _items = new List<string>();
        private readonly object _itemsLock = new object();
        private int _fileIndex = 0;
        /// <summary>
        /// Number of lines already queued for the current file, used to decide when to rotate.
        /// </summary>
        private int _fileItemCount = 0;

        /// <summary>
        /// Use this, if all new file needs to append by filedset.
        /// </summary>
        public string NewFileHeader { get; set; }

        /// <summary>
        /// With the default value of zero, every Add flushes at once.
        /// </summary>
        public int MaxCacheItemCount { get; set; }
        public int MaxFileItemCount { get; set; }

        private string _fileBasePath;
        private string _fileExtension;
        private string _filePath;

        private BlockingCollection<KeyValuePair<string, IList<string>>> _writeTaskQueue;
        private Task _writerTask;

        /// <summary>
        /// For "logs/run.csv" the extension is ".csv", the base is "logs/run" and the first file is
        /// "logs/run-0.csv".
        /// </summary>
        public void Start(string filePath)
        {
            _fileIndex = 0;
            _fileItemCount = 0;
            _fileExtension = Path.GetExtension(filePath);
            _fileBasePath = filePath.Substring(0, filePath.Length - _fileExtension.Length);
            _filePath = _fileBasePath + "-" + _fileIndex + _fileExtension;

            _writeTaskQueue = new BlockingCollection<KeyValuePair<string, IList<string>>>();
            _writerTask = Task.Run(new Action(WriteFileToDiskTask));
        }

        public void Stop()
        {
            // add all promaining items in the queue
            lock (_itemsLock)
            {
                Flush();
            }

            // terminate task, once the items are written
            _writeTaskQueue.Add(new KeyValuePair<string, IList<string>>(null, null));
            // Blocks until every batch queued before the marker has been written.
            _writerTask.Wait();
        }

        public void Add(string item)
        {
            lock (_itemsLock)
            {
                // Only the first batch of each file gets the header, and the header counts toward
                // both limits.
                if (NewFileHeader != null && _fileItemCount == 0 && _items.Count == 0)
                {
                    _items.Add(NewFileHeader);
                }
                _items.Add(item);

                if (_items.Count >= MaxCacheItemCount)
                {
                    Flush();
                }
            }
        }

        private void Flush()
        {
            if (_items.Count == 0)
            {
                return;
            }

            // Captures the file name before rotation, so this batch still goes to the current
            // file.
            var itemsToWrite = _items;
            var fileName = _filePath;

            _items = new List<string>();

            _fileItemCount += itemsToWrite.Count;
            // Rotation happens after the batch is counted, so a file can go past the limit. With a
            // 1000-line cache and a 2500-line file limit, file -0 receives 3000 lines before -1
            // starts.
            if (_fileItemCount >= MaxFileItemCount)
            {
                _fileIndex++;
                _fileItemCount = 0;
                _filePath = _fileBasePath + "-" + _fileIndex + _fileExtension;
            }

            // A single consumer takes batches in order, so each file receives its lines in the
            // order they were added.
            _writeTaskQueue.Add(new KeyValuePair<string, IList<string>>(fileName, itemsToWrite));
        }

        private void WriteFileToDiskTask()
        {
            var collection = _writeTaskQueue;

            while (true)
            {
                bool isTerminateCall = false;

                try
                {
                    var item = collection.Take();
                    // The null file name from Stop is the end marker.
                    isTerminateCall = item.Key == null;
                    if (isTerminateCall)
                    {
                        break;
                    }

                    WriteItemsToFile(item.Key, item.Value);
                }
                catch (Exception e)
                {
                    // Other write errors are swallowed, which drops that batch while the loop
                    // keeps going.
                    if (isTerminateCall || e is OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        private void TerminateWriterTask()
        {
            if (_writerTask != null)
            {
                _writerTask.Dispose();
                _writerTask = null;
            }
        }

        /// <summary>
        /// Only releases the task object; it does not flush or signal the writer, so Stop must run
        /// first to drain pending batches.
        /// </summary>
        public void Dispose()
        {
            TerminateWriterTask();
        }

        /// <summary>
        /// Virtual so the write target can be overridden. File.AppendAllLines creates the file if
        /// it is missing and otherwise appends to it.
        /// </summary>
        protected virtual void WriteItemsToFile(string filePath, IList<string> items)
        {
            File.AppendAllLines(filePath, items);
        }
    }
}
