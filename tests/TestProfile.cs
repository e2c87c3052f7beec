using System;
using System.IO;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("WorkDrive.Tests.TestProfile", "WorkDrive.Tests")]

namespace WorkDrive.Tests
{
    /// <summary>
    /// Gives the test run an application-data folder of its own (Mono's XDG_CONFIG_HOME), set before any test reads
    /// IxbeRex.Constants: the drive's and the backup app's data of this run are no other run's on the machine.
    /// </summary>
    public class TestProfile : XunitTestFramework, IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "workdrive-tests-" + Guid.NewGuid().ToString("N"));

        public TestProfile(IMessageSink messageSink) : base(messageSink)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }

        public new void Dispose()
        {
            base.Dispose();
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
