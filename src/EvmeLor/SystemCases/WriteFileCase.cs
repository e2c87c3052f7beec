/*
 * A command-line benchmark verb that writes generated text to a file, reads it back and deletes
 * it, either in one call or in chunks when ChunkSize is nonzero. Setup resolves the paths, removes
 * any leftover target file and generates the content. Unless disabled, it also runs the same
 * write, read and delete on a reference path with Stopwatch timing. Run repeats the sequence on
 * the target under profiler measurements, reports the durations as metrics and keeps the read-back
 * content. Cleanup compares that content with the generated content. The three fields set across
 * these steps require Setup, then Run, then Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CommandLine;
using System.Net.Http;

namespace EvmeLor.SystemCases
{
    /// <summary>
    /// Write a file to the drive.
    /// </summary>
    [Verb("benchmark-write-file", HelpText = "Write a file at once or in small chunks, read the file back, and then delete the file.")]
    public class WriteFileCase : BaseBenchmarkCase
    {

        /// <summary>
        /// Zero selects whole-file mode; any other value selects chunk mode in Setup, Run and
        /// Cleanup.
        /// </summary>
        const int DefaultChunkSize = 0;
        /// <summary>
        /// Ten million characters by default.
        /// </summary>
        const long DefaultCharCount = 10000000;

        /// <summary>
        /// Generated in Setup for whole-file mode and written by Run; also the expected value in
        /// Cleanup.
        /// </summary>
        private string _fileContent;
        private string _readBackFileContent;    // to verify correctness in cleanup.

        /// <summary>
        /// Generated in Setup for chunk mode; each element is written by one append call.
        /// </summary>
        private IList<string> _fileContentChunks;
        private IList<string> _readBackFileContentChunks;   // to verify correctness in cleanup.

        /// <summary>
        /// The full file path to write to on the drive.  If missing, use a file under "My Documents" on the drive.
        /// </summary>
        [Option("path", HelpText = @"File full path where a test file will be created.  Default is a test file in Work Drive 'My Documents'.")]
        public string FullFilePath
        {
            get;
            set;
        }

        
        /// <summary>
        /// If set, it writes the file in chunks of the specified chunking size.
        /// Otherwise, it write the file in whole.
        /// </summary>
        [Option("chunk-size", Default = DefaultChunkSize, HelpText = "If specified, write and read in multiple chunks in a loop.  The chunk size is the number of Unicode characters.  If missing or value is 0, it writes and reads the entire file at once.")]
        public int ChunkSize
        {
            get;
            set;
        }

        /// <summary>
        /// Total number of characters to write to the drive.  This is number of characters of a file, not the file size.
        /// </summary>
        [Option("char-count", Default = DefaultCharCount, HelpText = "Number of Unicode characters to write to the file.  This is not the file size.")]
        public long CharCount
        {
            get;
            set;
        } = DefaultCharCount;

        /// <summary>
        /// Disable measuring a reference speed.
        /// Usually this is because we want to measure a bunch of Work Drive calls to local file system without a context switch inbetween.
        /// </summary>
        [Option("no-reference", HelpText = "To disable measuring a reference speed by navigating to a native mapped folder.")]
        public bool DisableMeasureReference
        {
            get;
            set;
        }

        /// <summary>
        /// The reference file path to measure time.  Use temp folder if missing.
        /// </summary>
        [Option("reference-path", HelpText = "Set the reference file path.  For example: 'C:\\temp\\mytest.txt'.  It is used when measure reference is enabled.  If missing, it uses the system's temp folder.")]
        public string ReferenceFolderPath
        {
            get;
            set;
        }

        public override void Setup()
        {
            base.Setup();

            if (string.IsNullOrEmpty(ReferenceFolderPath))
            {
                // GetTempFileName creates an empty file and returns its path. The reference write
                // overwrites it, or appends to it in chunk mode, which is equivalent because it
                // starts empty.
                ReferenceFolderPath = Path.GetTempFileName();
            }

            if (string.IsNullOrEmpty(FullFilePath))
            {
                FullFilePath = Path.Combine(Benchmark.DriveMyDocumentPath, @"BenchmarkWriteFileTest.txt");
            }

            // Removing any leftover matters most in chunk mode, where appends would otherwise land
            // after old content and break the Cleanup comparison.
            if (File.Exists(FullFilePath))
            {
                File.Delete(FullFilePath);
            }

            if (ChunkSize == 0)
            {
                _fileContent = GenerateString(CharCount);

                if (!DisableMeasureReference)
                {
                    MeasureReferenceUsingEntireFile(ReferenceFolderPath, _fileContent);
                }
            }
            else
            {
                _fileContentChunks = GenerateStringChunks(CharCount, ChunkSize);
                if (!DisableMeasureReference)
                {
                    MeasureReferenceUsingChunkFile(ReferenceFolderPath, _fileContentChunks);
                }
            }
        }

        /// <summary>
        /// sw runs across all three steps, so totalTime covers write, read and delete together.
        /// stepSw times read and delete separately, and write time is read from sw before the read
        /// starts.
        /// </summary>
        private void MeasureReferenceUsingEntireFile(string referencePath, string fileContent)
        {
            Stopwatch sw = Stopwatch.StartNew();
            File.WriteAllText(referencePath, fileContent);
            long writeTime = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            Stopwatch stepSw = Stopwatch.StartNew();
            var contentRead = File.ReadAllText(referencePath);
            long readBackTime = stepSw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            stepSw.Restart();
            File.Delete(referencePath);
            long deleteTime = stepSw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            long totalTime = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            Report.ReferenceMessage = "Using " + CharCount.ToString() + " characters to reference path " + referencePath +
                ", overall took: " + string.Format("{0:n0}", totalTime) + " ns" +
                ", write took: " + string.Format("{0:n0}", writeTime) + " ns" +
                ", read took: " + string.Format("{0:n0}", readBackTime) + " ns" +
                ", delete took: " + string.Format("{0:n0}", deleteTime) + " ns";
        }

        /// <summary>
        /// Mirrors the whole-file reference but writes with one append per chunk and reads back in
        /// blocks of ChunkSize, the same calls Run uses.
        /// </summary>
        private void MeasureReferenceUsingChunkFile(string referencePath, IList<string> fileContentChunks)
        {
            Stopwatch sw = Stopwatch.StartNew();
            WriteFileChunks(referencePath, fileContentChunks);
            long writeTime = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            Stopwatch stepSw = Stopwatch.StartNew();
            var contentRead = ReadFileChunks(referencePath, ChunkSize);
            long readBackTime = stepSw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            stepSw.Restart();
            File.Delete(referencePath);
            long deleteTime = stepSw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            long totalTime = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            Report.ReferenceMessage = "Using " + CharCount.ToString() + " characters, broken into multiple chunks with size " + ChunkSize.ToString() + " and reference path " + referencePath + 
                ", overall took: " + string.Format("{0:n0}", totalTime) + " ns" +
                ", write took: " + string.Format("{0:n0}", writeTime) + " ns" +
                ", read took: " + string.Format("{0:n0}", readBackTime) + " ns" +
                ", delete took: " + string.Format("{0:n0}", deleteTime) + " ns";
        }

        public override void Run()
        {
            if (ChunkSize == 0)
            {
                _readBackFileContent = MeasureEntireFile(FullFilePath, _fileContent);
            }
            else
            {
                _readBackFileContentChunks = MeasureChunkFile(FullFilePath, _fileContentChunks);
            }
        }

        /// <summary>
        /// Whole-file mode requires exact equality of the full strings; chunk mode requires the
        /// same chunk count and each chunk to match exactly.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();

            if (ChunkSize == 0)
            {
                if (CompareStrings(_fileContent, _readBackFileContent))
                {
                    Report.AddLog($"Verify read operation succeeded.  Expected char count: {CharCount}.  Actual content file at {FullFilePath} has exact same char count: {_readBackFileContent.Length}.  No difference found.");
                }
                else
                {
                    Report.Fail($"Verify read operation failed.  Expected char count: {CharCount}.  Actual read back file {FullFilePath} has char count: {_readBackFileContent.Length}.  Contents are different.");
                }
            }
            else
            {
                if (CompareChunks(_fileContentChunks, _readBackFileContentChunks))
                {
                    Report.AddLog($"Verify read operation succeeded.  Expected char count: {CharCount}.  Actual content file at {FullFilePath} has exact same content.");
                }
                else
                {
                    Report.Fail($"Verify read operation failed.  Expected char count: {CharCount}.  Actual read back file {FullFilePath} has different content.");
                }
            }
        }

        /// <summary>
        /// Writes, reads and deletes the target file under separate profiler measurements and
        /// reports each duration as a metric named UploadMetricName, or Name when that is null,
        /// with a _Write, _Read or _Delete suffix. The delete runs in finally, so the file is
        /// removed even if writing or reading throws.
        /// </summary>
        private string MeasureEntireFile(string targetFilePath, string fileContent)
        {
            ProfilerMeasurement measurement;
            try
            {
                // Write
                using (measurement = Benchmark.Measure("targetFilePath", targetFilePath, "CharCount", fileContent.Length,
                    methodName: "File.WriteAllText", message: "Create file File.WriteAllText(" + fileContent.Length.ToString("n0") + " char)"))
                {
                    File.WriteAllText(targetFilePath, fileContent);
                }

                // Despite the variable name, dividing nanoseconds by 1,000,000 gives milliseconds,
                // e.g. 2,000,000 ns becomes 2 ms.
                var durationNanoseconds = measurement.DurationNanoseconds / 1000000;
                Report.AddMetric((UploadMetricName ?? Name) + "_Write", TimeSpan.FromMilliseconds(durationNanoseconds));

                // Read back file.
                string result;
                using (measurement = Benchmark.Measure("targetFilePath", targetFilePath, "CharCount", fileContent.Length,
                    methodName: "File.ReadAllText", message: "Read file File.ReadAllText(" + fileContent.Length.ToString("n0") + " chars)"))
                {
                    result = File.ReadAllText(targetFilePath);
                }

                durationNanoseconds = measurement.DurationNanoseconds / 1000000;
                Report.AddMetric((UploadMetricName ?? Name) + "_Read", TimeSpan.FromMilliseconds(durationNanoseconds));

                return result;
            }
            finally
            {
                // Remove file.
                using (measurement = Benchmark.Measure("targetFilePath", targetFilePath, 
                    methodName: "File.Delete", message: "Delete entire test file."))
                {
                    File.Delete(targetFilePath);
                }

                var durationNanoseconds = measurement.DurationNanoseconds / 1000000;
                Report.AddMetric((UploadMetricName ?? Name) + "_Delete", TimeSpan.FromMilliseconds(durationNanoseconds));
            }
        }

        /// <summary>
        /// Same write, read and delete sequence using chunked helpers. Unlike the whole-file path,
        /// metrics are reported only when UploadMetricName is non-empty, and the Name fallback is
        /// not used.
        /// </summary>
        private IList<string> MeasureChunkFile(string targetFilePath, IList<string> fileContentChunks)
        {
            bool reportMetric = !string.IsNullOrEmpty(UploadMetricName);
            ProfilerMeasurement measurement;

            try
            {
                // Create and write to file.
                using (measurement = Profiler.Measure("targetFilePath", targetFilePath, "CharCount", CharCount, 
                    "ChunkCount", fileContentChunks.Count, "ChunkSize", ChunkSize,
                    methodName: "WriteFileChunks", message: "WriteFileChunks"))
                {
                    WriteFileChunks(targetFilePath, fileContentChunks);
                }

                if (reportMetric)
                {
                    var durationNanoseconds2 = measurement.DurationNanoseconds / 1000000;
                    Report.AddMetric(UploadMetricName + "_Write", TimeSpan.FromMilliseconds(durationNanoseconds2));
                }

                // Read back file.
                IList<string> result;
                using (measurement = Profiler.Measure("targetFilePath", targetFilePath, "CharCount", CharCount,
                    "ChunkCount", fileContentChunks.Count, "ChunkSize", ChunkSize,
                    methodName: "ReadFileChunks", message: "ReadFileChunks"))
                {
                    result = ReadFileChunks(targetFilePath, ChunkSize);
                }

                if (reportMetric)
                {
                    var durationNanoseconds2 = measurement.DurationNanoseconds / 1000000;
                    Report.AddMetric(UploadMetricName + "_Read", TimeSpan.FromMilliseconds(durationNanoseconds2));
                }

                return result;
            }
            finally
            {
                // Remove file.
                using (measurement = Profiler.Measure("targetFilePath", targetFilePath,
                    methodName: "File.Delete", message: "Delete entire test file."))
                {
                    File.Delete(targetFilePath);
                }

                if (reportMetric)
                {
                    var durationNanoseconds2 = measurement.DurationNanoseconds / 1000000;
                    Report.AddMetric(UploadMetricName + "_Delete", TimeSpan.FromMilliseconds(durationNanoseconds2));
                }
            }
        }

        /// <summary>
        /// Appends each chunk with a separate File.AppendAllText call, which creates the file on
        /// the first call. i is the character offset used only in the message, e.g. chunks of 4,096
        /// give offsets 0, 4,096 and 8,192.
        /// </summary>
        private void WriteFileChunks(string filePath, IList<string> chunks)
        {
            int i = 0;
            foreach (var chunk in chunks)
            {
                using (Profiler.Measure("filePath", filePath, "CharCount", chunk.Length, 
                    methodName: "File.AppendAllText", message: "Append chunk using File.AppendAllText(" + chunk.Length.ToString("n0") + " chars at index " + i.ToString("n0") + ")"))
                {
                    File.AppendAllText(filePath, chunk);
                }

                i += chunk.Length;
            }
        }

        /// <summary>
        /// Reads blocks of chunkSize with ReadBlock, which fills the buffer unless the end of the
        /// stream is reached. The loop stops after the first short block. Each block is turned into
        /// a string over the whole buffer, so a partly filled block keeps trailing '\0' characters.
        /// For CharCount 10 and chunk size 4, the written file has 12 characters because of the
        /// padding, and the reads are 4, 4, 4 and then 0. That produces three chunks, matching
        /// GenerateStringChunks. When the end falls exactly on a block boundary, the final read
        /// returns 0 and adds nothing.
        /// </summary>
        private IList<string> ReadFileChunks(string filePath, int chunkSize)
        {
            var result = new List<string>();
            using (StreamReader sr = new StreamReader(filePath))
            {
                int chunkIndex = 0;
                bool hasContent = true;
                while (hasContent)
                {
                    int actualReadSize;
                    var block = new Char[chunkSize];
                    using (Profiler.Measure("filePath", filePath, "chunkIndex", chunkIndex, "chunkSize", chunkSize,
                        methodName: "StreamReader.ReadBlock", message: "Read a chunk using StreamReader.ReadBlock(" + chunkSize.ToString("n0") + " chars)"))
                    {
                        actualReadSize = sr.ReadBlock(block, 0, chunkSize);
                        Profiler.UpdateParameters("ActualReadSize", actualReadSize);
                    }

                    hasContent = actualReadSize == chunkSize;
                    if (actualReadSize > 0)
                    {
                        result.Add(new string(block));
                    }
                    ++chunkIndex;
                }
            }

            return result;
        }

        /// <summary>
        /// Fills a char array of totalSize, e.g. 10,000,000 characters, which is about 20 MB in
        /// memory. The value at i=55,040 wraps back to U+0001.
        /// </summary>
        public static string GenerateString(long totalSize)
        {
            var result = new char[totalSize];
            for(long i = 0; i < totalSize; ++i)
            {
                // Skip U+0000 and stay below the surrogate range.
                result[i] = (char)((i % 55040) + 1);
            }

            return new string(result);
        }

        /// <summary>
        /// Produces fixed-length chunks whose pattern restarts at U+0001 in each chunk, because it
        /// uses j rather than i. The final chunk is always chunkSize long; positions past totalSize
        /// stay '\0', so CharCount 10 with size 4 gives a last chunk of two characters plus two
        /// '\0'. That padding is written to the file and read back identically.
        /// </summary>
        private IList<string> GenerateStringChunks(long totalSize, int chunkSize)
        {
            var result = new List<string>();
            long i = 0;
            while (i < totalSize)
            {
                var chunk = new char[chunkSize];
                for(int j = 0; j < chunkSize && i < totalSize; ++j, ++i)
                {
                    // Skip U+0000 and stay below the surrogate range.
                    chunk[j] = (char)((j % 55040) + 1);
                }

                result.Add(new string(chunk));
            }

            return result;
        }

        /// <summary>
        /// Checks that target fits inside source starting at sourceStartIndex and matches character
        /// by character. When isFinalBlock is true it also requires target to reach exactly to the
        /// end of source. With the defaults this is exact equality. For example, source "abcd" and
        /// target "bc" at index 1 gives true with isFinalBlock false, but false with true because 4
        /// ≠ 3.
        /// </summary>
        private bool CompareStrings(string source, string target, int sourceStartIndex = 0, bool isFinalBlock = true)
        {
            if (source.Length < sourceStartIndex + target.Length)
            {
                return false;
            }

            for (int i = 0; i < target.Length; ++i)
            {
                if (source[sourceStartIndex + i] != target[i])
                {
                    return false;
                }
            }

            return !isFinalBlock || source.Length == sourceStartIndex + target.Length;
        }

        private bool CompareChunks(IList<string> sourceChunks, IList<string> targetChunks)
        {
            // A count mismatch fails immediately, before any per-chunk comparison.
            if (sourceChunks.Count != targetChunks.Count)
            {
                return false;
            }

            int chunkIndex = 0;
            foreach (var sourceChunk in sourceChunks)
            {
                if (!CompareStrings(sourceChunk, targetChunks[chunkIndex]))
                {
                    return false;
                }

                ++chunkIndex;
            }

            return true;
        }
    }
}
