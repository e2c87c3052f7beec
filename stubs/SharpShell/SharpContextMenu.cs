// Stand-in for SharpShell (not served; see README, stubs/): the base of a context menu handler and the calls Explorer makes on it.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SharpShell.Interop;

namespace SharpShell.Interop
{
    /// <summary>Explorer hands the handler the items selected (the COM interface; its data object as paths).</summary>
    public interface IShellExtInit
    {
        int Initialize(string pidlFolder, IEnumerable<string> pDataObj);
    }

    /// <summary>
    /// Explorer asks the handler for its items and invokes the one chosen (the COM interface; Explorer's menu as the list
    /// of items, each one's command id its index).
    /// </summary>
    public interface IContextMenu
    {
        /// <returns>the handler's items, its menus' items after each menu; none if it shows no menu</returns>
        IList<ToolStripItem> QueryContextMenu();

        int InvokeCommand(int idCmd);
    }
}

namespace SharpShell.SharpContextMenu
{
    public abstract class SharpContextMenu : IShellExtInit, IContextMenu
    {
        private readonly List<ToolStripItem> commands = new List<ToolStripItem>();

        protected IEnumerable<string> SelectedItemPaths { get; private set; }

        protected abstract bool CanShowMenu();

        protected abstract ContextMenuStrip CreateMenu();

        int IShellExtInit.Initialize(string pidlFolder, IEnumerable<string> pDataObj)
        {
            SelectedItemPaths = pDataObj.ToList();
            return WinError.S_OK;
        }

        IList<ToolStripItem> IContextMenu.QueryContextMenu()
        {
            commands.Clear();
            if (CanShowMenu())
            {
                AddCommands(CreateMenu().Items);
            }
            return commands;
        }

        int IContextMenu.InvokeCommand(int idCmd)
        {
            commands[idCmd].PerformClick();
            return WinError.S_OK;
        }

        private void AddCommands(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                commands.Add(item);
                if (item is ToolStripMenuItem menuItem)
                {
                    AddCommands(menuItem.DropDownItems);
                }
            }
        }
    }
}
