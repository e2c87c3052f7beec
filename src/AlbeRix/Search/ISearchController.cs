using System;

namespace AlbeRix.Search
{
    /// <summary>
    /// The search window of the drive.
    /// </summary>
    public interface ISearchController : IDisposable
    {
        /// <summary>
        /// Shows the window, or hides it when it is shown.
        /// </summary>
        void ToggleWindow();

        void ShowWindow();

        /// <summary>
        /// Puts the query in the window and searches it.
        /// </summary>
        void SetAndSearchWithQuery(string query);
    }
}
