// Stand-in for Windows Explorer, the shell extension's host (see README, stubs/): it loads the extension's handlers and makes Explorer's calls on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JaldaTec.ContextMenu;
using JaldaTec.Overlay;
using SharpShell.Interop;

namespace Explorer
{
    /// <summary>
    /// <c>Explorer.exe PATH... [--invoke ITEM]</c>: prints each overlay handler as Explorer loads it, the overlays that
    /// show on each path, and the context menu of the first path selected; then invokes the menu's item named ITEM.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int invoke = Array.IndexOf(args, "--invoke");
            string[] paths = invoke < 0 ? args : args.Take(invoke).ToArray();

            IShellIconOverlayIdentifier[] overlays =
            {
                new PlaceHolderIconOverlay(), new PresentIconOverlay(), new SyncingIconOverlay(), new FavoriteIconOverlay(), new LockIconOverlay()
            };
            foreach (IShellIconOverlayIdentifier overlay in overlays)
            {
                overlay.GetOverlayInfo(out string iconFile, out _);
                overlay.GetPriority(out int priority);
                Console.WriteLine($"overlay {overlay.GetType().Name}: priority {priority}, icon {iconFile}");
            }
            foreach (string path in paths)
            {
                IEnumerable<string> shown = overlays.Where(overlay => overlay.IsMemberOf(path, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL) == WinError.S_OK)
                    .Select(overlay => overlay.GetType().Name);
                Console.WriteLine($"{path}: {string.Join(", ", shown)}");
            }

            var menu = new WorkDriveContextMenu();
            ((IShellExtInit)menu).Initialize(Path.GetDirectoryName(paths[0]), new[] { paths[0] });
            IList<ToolStripItem> items = ((IContextMenu)menu).QueryContextMenu();
            foreach (ToolStripItem item in items)
            {
                int depth = 0;
                for (ToolStripItem owner = item.OwnerItem; owner != null; owner = owner.OwnerItem)
                {
                    depth++;
                }
                string text = item is ToolStripSeparator ? "-" : item.Text;
                string state = (item.Enabled ? "" : " (disabled)") + ((item as ToolStripMenuItem)?.Checked == true ? " (checked)" : "");
                Console.WriteLine($"menu: {new string(' ', 2 * depth)}{text}{state}");
            }

            if (invoke >= 0)
            {
                int command = items.ToList().FindIndex(item => item.Text == args[invoke + 1]);
                if (command < 0)
                {
                    Console.WriteLine($"no menu item '{args[invoke + 1]}'");
                    return 1;
                }
                ((IContextMenu)menu).InvokeCommand(command);
                Console.WriteLine($"invoked: {args[invoke + 1]}");
            }
            return 0;
        }
    }
}
