using System;
using System.Diagnostics;

namespace AlbeRix.View.About
{
    /// <summary>
    /// The About window's links open in the web browser.
    /// </summary>
    public class AboutViewModel
    {
        public void NavigateToUri(Uri uri)
        {
            using (Process.Start(uri.AbsoluteUri))
            {
            }
        }
    }
}
