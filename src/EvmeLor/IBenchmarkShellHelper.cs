/*
 * Controls a shell window during benchmarks and lists a folder's items, returning folder and file
 * counts through out parameters.
 */
using System.Collections.Generic;

namespace EvmeLor
{
    public interface IBenchmarkShellHelper
    {
        void Init();
        void ShowShell();
        void HideShell();
        void ShowConsoleWindow();

        IList<BrowserItemInfo> NavigateAndGetFolderContent(string path, out long folderCount, out long fileCount, bool getProperties = false, bool getShellObject = false);
    }
}
