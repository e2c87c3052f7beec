using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using log4net;

namespace EvmeLor.Windows
{
    /// <summary>
    /// The Windows shell for the benchmark's Explorer cases: a folder is listed through the shell's namespace, as
    /// Explorer lists it (Shell.Application), and the drive is shown in an Explorer window while a case runs.
    /// </summary>
    public class BenchmarkShellHelper : IBenchmarkShellHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(BenchmarkShellHelper));

        private dynamic shell;

        private dynamic Shell => shell ?? (shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")));

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        public void Init()
        {
            LOG.Info($"Shell ready: {Shell != null}");
        }

        public void ShowShell()
        {
            Shell.Open(Benchmark.DriveMyDocumentPath);
        }

        /// <summary>
        /// Closes the Explorer windows that show a folder of the drive.
        /// </summary>
        public void HideShell()
        {
            string drive = System.IO.Path.GetPathRoot(Benchmark.DriveMyDocumentPath);
            foreach (dynamic window in Shell.Windows())
            {
                string path = window.Document?.Folder?.Self?.Path;
                if (path != null && path.StartsWith(drive, StringComparison.OrdinalIgnoreCase))
                {
                    window.Quit();
                }
            }
        }

        /// <summary>
        /// The client is a windowed program: the benchmark writes to a console of its own.
        /// </summary>
        public void ShowConsoleWindow()
        {
            AllocConsole();
        }

        public IList<BrowserItemInfo> NavigateAndGetFolderContent(string path, out long folderCount, out long fileCount,
            bool getProperties = false, bool getShellObject = false)
        {
            folderCount = 0;
            fileCount = 0;
            dynamic folder = Shell.NameSpace(path);
            if (folder == null)
            {
                return null;
            }
            var items = new List<BrowserItemInfo>();
            foreach (dynamic item in folder.Items())
            {
                if (item.IsFolder)
                {
                    folderCount++;
                }
                else
                {
                    fileCount++;
                }
                var info = new BrowserItemInfo { Name = item.Name, ShellObject = getShellObject ? item : null };
                if (getProperties)
                {
                    info.SystemProperties = new Dictionary<string, object>
                    {
                        { "System.Size", item.ExtendedProperty("System.Size") },
                        { "System.DateModified", item.ExtendedProperty("System.DateModified") }
                    };
                }
                items.Add(info);
            }
            return items;
        }
    }
}
