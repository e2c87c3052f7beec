using System;
using System.Collections.Generic;

namespace EvmeLor
{
    /// <summary>
    /// Additional iterm structure to store PIDL as well as its system properties.
    /// </summary>
    public class BrowserItemInfo
    {
        /// <summary>
        /// Name of the item.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Pointer to the PIDL item.
        /// </summary>
        public Object ShellObject { get; set; }

        /// <summary>
        /// Dictionary of the system properties, such as System.Size, of the item.
        /// </summary>
        public IDictionary<string, object> SystemProperties;
    }
}
