// Stand-in for SharpShell (not served; see README, stubs/): the base of an icon overlay handler and the calls Explorer makes on it.
using System;
using System.Drawing;
using System.IO;
using SharpShell.Interop;

namespace SharpShell.Interop
{
    [Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
        FILE_ATTRIBUTE_NORMAL = 0x80
    }

    /// <summary>
    /// Explorer's calls on an icon overlay handler (the COM interface; the icon file comes back as a path).
    /// </summary>
    public interface IShellIconOverlayIdentifier
    {
        /// <returns>S_OK if the overlay shows on the item, else S_FALSE</returns>
        int IsMemberOf(string pwszPath, FILE_ATTRIBUTE dwAttrib);

        int GetOverlayInfo(out string pwszIconFile, out int pIndex);

        int GetPriority(out int pPriority);
    }

    public static class WinError
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
    }
}

namespace SharpShell.SharpIconOverlayHandler
{
    public abstract class SharpIconOverlayHandler : IShellIconOverlayIdentifier
    {
        protected abstract bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes);

        protected abstract Icon GetOverlayIcon();

        /// <returns>0 (highest) to 100 (lowest)</returns>
        protected abstract int GetPriority();

        int IShellIconOverlayIdentifier.IsMemberOf(string pwszPath, FILE_ATTRIBUTE dwAttrib)
        {
            return CanShowOverlay(pwszPath, dwAttrib) ? WinError.S_OK : WinError.S_FALSE;
        }

        /// <summary>Saves the overlay's icon to a file of its own, as SharpShell does for Explorer.</summary>
        int IShellIconOverlayIdentifier.GetOverlayInfo(out string pwszIconFile, out int pIndex)
        {
            pwszIconFile = Path.Combine(Path.GetTempPath(), GetType().FullName + ".ico");
            using (FileStream file = File.Create(pwszIconFile))
            {
                GetOverlayIcon().Save(file);
            }
            pIndex = 0;
            return WinError.S_OK;
        }

        int IShellIconOverlayIdentifier.GetPriority(out int pPriority)
        {
            pPriority = Math.Max(0, Math.Min(100, GetPriority()));
            return WinError.S_OK;
        }
    }
}
