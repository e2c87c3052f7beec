using AlbeRix.Util;
using RenvaLia.Cache;
using RenvaLia.FeatureManager;
using RenvaLia.Search;

namespace AlbeRix.Search
{
    /// <summary>
    /// Opens the search window on the UI thread; the window searches through the search provider.
    /// </summary>
    public class SearchController : ISearchController
    {
        private readonly IPathConverter pathConverter;
        private readonly ISearchProvider searchProvider;
        private readonly ITaskExecutor executor;
        private SearchView view;

        /// <param name="featureManager">not read: the search itself decides on the offline search</param>
        public SearchController(IPathConverter pathConverter, ISearchProvider searchProvider, ITaskExecutor executor,
            IFeatureManager featureManager)
        {
            this.pathConverter = pathConverter;
            this.searchProvider = searchProvider;
            this.executor = executor;
        }

        public void ToggleWindow()
        {
            executor.Execute(() =>
            {
                if (view != null && view.IsVisible)
                {
                    view.Hide();
                }
                else
                {
                    View().Show();
                }
            });
        }

        public void ShowWindow()
        {
            executor.Execute(() =>
            {
                View().Show();
                view.Activate();
            });
        }

        public void SetAndSearchWithQuery(string query)
        {
            executor.Execute(() => View().Search(query));
        }

        public void Dispose()
        {
            executor.Submit(() => view?.Close());
        }

        private SearchView View()
        {
            if (view == null)
            {
                view = new SearchView(pathConverter, searchProvider);
                view.Closed += (sender, e) => view = null;
            }
            return view;
        }
    }
}
