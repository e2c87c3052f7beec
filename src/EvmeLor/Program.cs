/*
 * Defines the benchmark-all command-line verb, which builds a fixed list of file-system and
 * Explorer benchmark cases and runs them through one BenchmarkExecutor. GetAllCases derives every
 * target from Benchmark.DriveMyDocumentPath and Benchmark.DriveSharedWithMePath, using the parent
 * folder of DriveMyDocumentPath for the Root cases, and gives the copy folders tick-suffixed
 * names. Run copies this verb's settings into each case, clears their upload metric names when the
 * verb has none, queues them and starts the executor. StartBenchmark and CompleteBenchmark are
 * empty, so the verb adds no work of its own around the child cases.
 */
using EvmeLor.ExplorerCases;
using EvmeLor.SystemCases;
using CommandLine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography.X509Certificates;
namespace EvmeLor
{
    /// <summary>
    /// The Verb attribute registers this class with the CommandLine parser under the name
    /// benchmark-all.
    /// </summary>
    [Verb("benchmark-all", HelpText = "Run all benchmark cases.")]
    public class AllCases : ExplorerBenchmarkCase
    {
        /// <summary>
        /// Builds a new list on every call, so the tick-based folder names change each time.
        /// </summary>
        IList<IBenchmarkCase> GetAllCases( )
        {

            // The parent folder of DriveMyDocumentPath is the target of both Root cases and the
            // first entry of the combined path lists.
            var driveMyDocumentDirectory = Path.GetDirectoryName(Benchmark.DriveMyDocumentPath);
            // The tick suffix gives each run a fresh source folder under the temp directory. The
            // copy case's target reads DateTime.Now.Ticks again, so its suffix can differ from
            // this one.
            var folderToCopy = Path.Combine(Path.GetTempPath(), "BenchmarkTest-CopyFolder-" + DateTime.Now.Ticks);
            // The system cases are: three folder enumerations; six writes pairing 10,000,
            // 1,000,000 and 10,000,000 characters with ChunkSize 0 and 5000; and one folder copy
            // with GenerateSourceFileCount 100 and GenerateSourceFileSize 10000.
            var benchmarkCases =  new List<IBenchmarkCase>
            {
        new EnumerateFolderCase()
                {
                    // Each Name is unique in the list. UploadMetricName is the name under which
                    // BenchmarkReport records the run's duration, and it is kept only when Run
                    // leaves it set.
                    Name = "System_EnumerateFolder_Root",
                    FullFolderPath = driveMyDocumentDirectory,
                    UploadMetricName = "System_EnumerateFolder_Root"

                },

                new EnumerateFolderCase()
                {
                    Name = "System_EnumerateFolder_MyDocuments",
                    FullFolderPath = Benchmark.DriveMyDocumentPath,
                    UploadMetricName = "System_EnumerateFolder_MyDocuments"
                },

                new EnumerateFolderCase()
                {
                    Name = "System_EnumerateFolder_SharedWithMe",
                    FullFolderPath = Benchmark.DriveSharedWithMePath,
                    UploadMetricName = "All_System_EnumerateFolder_SharedWithMe"
                },

                new WriteFileCase()
                {
                     Name = "System_WriteFile10K_Once",
                     FullFilePath = Path.Combine(Benchmark.DriveMyDocumentPath, "Test_WriteFile10K_Once.txt"),
                     CharCount =  10000,
                     ChunkSize = 0,
                     UploadMetricName = "System_WriteFile10K_Once"
                },
                
                new WriteFileCase()
                {
                     Name = "System_WriteFile1M_Once",
                     FullFilePath = Path.Combine(Benchmark.DriveMyDocumentPath, "Test_WriteFile1M_Once.txt"),
                     CharCount =  1000 * 1000,
                     ChunkSize = 0,
                     UploadMetricName = "System_WriteFile1M_Once"
                },
                
                new WriteFileCase()
                {
                     Name = "System_WriteFile10M_Once",
                     FullFilePath = Path.Combine(Benchmark.DriveMyDocumentPath, "Test_WriteFile10M_Once.txt"),
                    CharCount = 10 * 1000 * 1000,
                     ChunkSize = 0,
                     UploadMetricName = "System_WriteFile10M_Once"
                },

                new WriteFileCase()
                {
                    Name = "System_WriteFile10K_Chunk5K",
                    FullFilePath = Path.Combine(Benchmark.DriveMyDocumentPath, "Test_WriteFile10K_Chunk5K.txt"),
                    CharCount =  10000,
                    ChunkSize = 5000,
                    UploadMetricName = "System_WriteFile10K_Chunk5K"
                },
                
                new WriteFileCase()
                {
                    Name = "System_WriteFile1M_Chunk5K",
                    FullFilePath = Path.Combine(Benchmark.DriveMyDocumentPath, "Test_WriteFile1M_Chunk5K.txt"),
                    CharCount =  1000 * 1000,
                    ChunkSize = 5000,
                    UploadMetricName = "System_WriteFile1M_Chunk5K"
                },
                
                new WriteFileCase()
                {
                    Name = "System_WriteFile10M_Chunk5K",
                    FullFilePath = Path.Combine(Benchmark.DriveMyDocumentPath, "Test_WriteFile10M_Chunk5K.txt"),
                   CharCount = 10 * 1000 * 1000,
                    ChunkSize = 5000,
                    UploadMetricName = "System_WriteFile10M_Chunk5K"
                },

                new CopyFolderCase()
                {
                    Name = "System_CopyFolder_100File_10KPerFile",
                    SourceFolder = folderToCopy,
                    TargetFolder = Path.Combine(Benchmark.DriveMyDocumentPath, "BenchmarkTest-CopyFolder-" + DateTime.Now.Ticks),
                    NextTargetFolder =  folderToCopy + "-back",
                    GenerateSourceFileCount = 100,
                    GenerateSourceFileSize = 10000,
                    UploadMetricName = "System_CopyFolder_100File_10KPerFile" 
                }
            }
            .ToList();

            // The Explorer cases are appended after the system cases. The two many-folder cases
            // receive their three targets as one string joined with |.
            benchmarkCases.AddRange(
            new List<IBenchmarkCase>
            {

                new ExplorerEnumerateFolderCase()
                {
                    // The DriveMyDocumentPath and DriveSharedWithMePath folders are each
                    // enumerated with and without RetrieveProperties, while the Root case leaves
                    // RetrieveProperties unset.
                    Name = "Explorer_EnumerateFolder_Root",
                    FullFolderPath = driveMyDocumentDirectory,
                    UploadMetricName = "Explorer_EnumerateFolder_Root"
                },
                new ExplorerEnumerateFolderCase()
                {
                    Name = "Explorer_EnumerateFolder_MyDocuments",
                    FullFolderPath = Benchmark.DriveMyDocumentPath,
                    RetrieveProperties = false,
                    UploadMetricName = "Explorer_EnumerateFolder_MyDocuments"
                },

                new ExplorerEnumerateFolderCase()
                {
                    Name = "Explorer_EnumerateFolder_MyDocuments_WithProperties",
                    FullFolderPath = Benchmark.DriveMyDocumentPath,
                    RetrieveProperties = true,
                    UploadMetricName = "Explorer_EnumerateFolder_MyDocuments_WithProperties"
                },

                new ExplorerEnumerateFolderCase()
                {
                    Name = "Explorer_EnumerateFolder_SharedWithMe",
                    FullFolderPath = Benchmark.DriveSharedWithMePath,
                    RetrieveProperties = false,
                    UploadMetricName = "Explorer_EnumerateFolder_SharedWithMe"
                },

                new ExplorerEnumerateFolderCase()
                {
                    Name = "Explorer_EnumerateFolder_SharedWithMe_WithProperties",
                    FullFolderPath = Benchmark.DriveSharedWithMePath,
                    RetrieveProperties = true,
                    UploadMetricName = "Explorer_EnumerateFolder_SharedWithMe_WithProperties"
                },


                new ExplorerEnumerateManyFolderCase()
                {
                    Name = "Explorer_EnumerateManyFolder_WithoutProperties",
                    RetrieveProperties = false,
                    FullFolderPathsCombined = driveMyDocumentDirectory + "|" + Benchmark.DriveMyDocumentPath + "|" + Benchmark.DriveSharedWithMePath,
                    UploadMetricName = "Explorer_EnumerateFolder_WithoutProperties"

                },

                new ExplorerEnumerateManyFolderCase()
                {
                    Name = "Explorer_EnumerateManyFolder_WithProperties",
                    RetrieveProperties = true,
                    FullFolderPathsCombined = driveMyDocumentDirectory + "|" + Benchmark.DriveMyDocumentPath + "|" + Benchmark.DriveSharedWithMePath,
                    UploadMetricName = "Explorer_EnumerateFolder_WithProperties"

                }
            });

            return benchmarkCases;
        }

        /// <summary>
        /// Left empty, so the verb adds no setup of its own.
        /// </summary>
        public override void StartBenchmark()
        {
            
        }

        /// <summary>
        /// Left empty as well; each child case is queued and run on its own.
        /// </summary>
        public override void CompleteBenchmark()
        {
          
        }

        public override void Run()
        {
            var benchmarkExecutor = new BenchmarkExecutor();
            // True when this verb has no upload metric name. The children then have theirs
            // cleared, and since BenchmarkReport.OnBenchmarkCompleted skips an empty name, none of
            // them records an upload metric.
            bool saveMetric = string.IsNullOrEmpty(this.UploadMetricName);
            // The foreach casts each entry to BaseBenchmarkCase, so every case in the list must
            // derive from it.
            foreach (BaseBenchmarkCase c in this.GetAllCases())
            {
                // Settings are copied before the name is cleared, so the clearing overrides any
                // name CopySetting carries over.
                c.CopySetting(this);
                if (saveMetric)
                {
                   c.UploadMetricName = null;
                }

                // All cases share one executor and run in a single RunBenchmarkCases call.
                benchmarkExecutor.BenchmarkCases.Add(c);
            }

            benchmarkExecutor.RunBenchmarkCases();
        }

    }

}
