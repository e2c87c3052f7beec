using System;
using System.IO;
using DordeLix.IPC;
using TalroVio.CLI;
using Xunit;

namespace WorkDrive.Tests.CommandLineTool
{
    public class CommandLineToolTest : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cli-test-" + Guid.NewGuid());

        public CommandLineToolTest()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static object Execute(params string[] args)
        {
            return CommandLineTool<IWDWinClientIPCService>.Execute(args);
        }

        [Fact]
        public void FsOperationCreatesDirectoryAndFileOfTheGivenSize()
        {
            string directory = Path.Combine(folder, "dir");
            string file = Path.Combine(directory, "file.bin");

            Assert.Null(Execute("fsoperation", "create-directory", directory));
            Assert.Null(Execute("fsoperation", "create-file", file, "1234"));

            Assert.True(Directory.Exists(directory));
            Assert.Equal(1234, new FileInfo(file).Length);
        }

        [Fact]
        public void FsOperationRejectsBadArgumentsAndExistingTargets()
        {
            string file = Path.Combine(folder, "file.bin");
            File.WriteAllText(file, "x");

            string usage = Assert.Throws<ArgumentException>(() => Execute("fsoperation", "create-file", file)).Message;
            Assert.StartsWith("Invalid number of arguments", usage);
            Assert.Equal(usage, Assert.Throws<ArgumentException>(() => Execute("fsoperation", "delete-file", file)).Message);
            Assert.Contains("greater than zero",
                Assert.Throws<ArgumentException>(() => Execute("fsoperation", "create-file", file + "2", "0")).Message);
            Assert.Equal("File at path: " + file + " already exists",
                Assert.Throws<ArgumentException>(() => Execute("fsoperation", "create-file", file, "1")).Message);
            Assert.Equal("Directory at path: " + folder + " already exists",
                Assert.Throws<ArgumentException>(() => Execute("fsoperation", "create-directory", folder)).Message);
            Assert.False(File.Exists(file + "2"));
        }

        [Fact]
        public void OperationWithoutARunningDriveStopsWithTheCodesMessage()
        {
            string metadata = Path.Combine(folder, "ipc-port-and-drive-letter");

            var missing = Assert.Throws<InvalidOperationException>(() =>
                CommandLineTool<IWDWinClientIPCService>.Execute(new[] { "GetMountPoint" }, metadata));
            Assert.Equal("InterProcess Communication Service not running...", missing.Message);

            File.WriteAllText(metadata, "8765 Z:\\");
            Assert.Throws<InvalidOperationException>(() =>
                CommandLineTool<IWDWinClientIPCService>.Execute(new[] { "GetMountPoint" }, metadata));
        }
    }
}
