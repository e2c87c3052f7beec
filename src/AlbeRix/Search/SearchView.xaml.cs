using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using log4net;
using RenvaLia.Cache;
using RenvaLia.Search;

namespace AlbeRix.Search
{
    /// <summary>
    /// Searches the user's documents by name; a double click opens the document on the drive.
    /// </summary>
    public partial class SearchView : Window
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SearchView));

        private readonly IPathConverter pathConverter;
        private readonly ISearchProvider searchProvider;
        private int searchGeneration;

        public SearchView(IPathConverter pathConverter, ISearchProvider searchProvider)
        {
            this.pathConverter = pathConverter;
            this.searchProvider = searchProvider;
            InitializeComponent();
        }

        public async void Search(string query)
        {
            QueryTextBox.Text = query;
            int generation = ++searchGeneration;
            ResultsListBox.Items.Clear();
            StatusTextBlock.Text = "Searching...";
            LocationFilter location = MyFilesCheckBox.IsChecked == true ? LocationFilter.MY_FILES : LocationFilter.ALL;
            try
            {
                var found = await Task.Run(() => searchProvider.SearchFile(query, location)
                    .Select(file => pathConverter.ToMountDrivePath(file.Path)).ToList());
                if (generation != searchGeneration)
                {
                    return;
                }
                found.ForEach(path => ResultsListBox.Items.Add(path));
                StatusTextBlock.Text = $"{found.Count} found";
            }
            catch (Exception e)
            {
                LOG.Error("Search failed", e);
                if (generation != searchGeneration)
                {
                    return;
                }
                StatusTextBlock.Text = "The search failed. Please try again later.";
            }
        }

        private void QueryTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Search(QueryTextBox.Text);
            }
        }

        private void ResultsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ResultsListBox.SelectedItem is string path)
            {
                using (Process.Start(path))
                {
                }
            }
        }
    }
}
