using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Normevex.Core.Client.ViewModels
{
    #region SearchViewModel
    public class SearchViewModel : ViewModel, ISearchIndex
    {
        public const string DefaultText = "";
        /// <summary>
        /// Caps how many results each provider contributes per search, not the total.
        /// </summary>
        private const int ResultLimit = 10;
        #region Declarations

        private List<SearchResult> static_results = new List<SearchResult>();
        private IEnumerable<ISearchIndex> search_providers;
        private string last_search = string.Empty;
        private string search = "";

        ObservableCollection<SearchResult> elementSearchResults = new ObservableCollection<SearchResult>();

        private ResetTask idle_task;

        #endregion Declarations

        #region SearchViewModel
        public SearchViewModel(IEnumerable<ISearchIndex> search_providers)
        {
            NameId = "Search";

            this.search_providers = search_providers;
            // Each keystroke restarts a 250 ms idle timer, so the search runs only after typing
            // pauses.
            idle_task = new ResetTask(() => { }, ExecuteSearch, 250);
        }

        #endregion SearchViewModel

        #region ExecuteSearch
        private void ExecuteSearch()
        {
            try
            {
                string sTemp = search;

                if (sTemp.IsNotNullOrEmpty())
                {
                    // Repeating the same text searches again only when nothing is being shown.
                    if (sTemp != last_search || !Results.Any())
                    {
                        //save our last search for future comparison
                        if (sTemp != string.Empty)
                        {
                            last_search = sTemp;

                            //create a new list of results
                            List<SearchResult> results = new List<SearchResult>();

                            //create an array of terms
                            var words = sTemp.Split(' ');

                            //for each search provider
                            foreach (var search_provider in search_providers)
                            {
                                //create a list for this provider
                                List<SearchResult> provider_results = new List<SearchResult>();

                                //for each word in the search
                                foreach (string word in words)
                                {
                                    //if the word is not null
                                    if (word.IsNotNullOrEmpty())
                                    {
                                        //get the search results and "append" them to the provider results
                                        provider_results.Append(search_provider.Find(word));
                                    }
                                }

                                //if the provider results has values
                                if (provider_results.Count() > 0)
                                {
                                    //append them to the overall results, take the top N
                                    results.Append(provider_results.Take(ResultLimit));
                                }
                            }

                            //update our display with the new results
                            UI.Update(() =>
                            {
                                //remove stale results
                                var removed_results = Results.Where(r => !results.Any(r2 => r.Text == r2.Text && r.Category == r2.Category)).ToList();
                                foreach (var result in removed_results)
                                {
                                    Results.Remove(result);
                                }

                                //for each new result
                                foreach (var result in results)
                                {
                                    //if our displayed results do not contain this result
                                    if (!Results.Any(r => result.Text == r.Text && result.Category == r.Category))
                                    {
                                        //get the search string
                                        string newResultCompare = result.Category + result.Text;
                                        // Defaults to appending at the end when no existing entry
                                        // sorts after the new one.
                                        int resultInsertIndex = Results.Count();
                                        for (int i = 0; i < Results.Count(); i++)
                                        {
                                            //calculate the search string of the "old" search result
                                            string oldResultCompare = Results[i].Category + Results[i].Text;

                                            //if we come to a place alphabetically where the search string goes
                                            //then place the result at this position
                                            if (string.Compare(newResultCompare, oldResultCompare, StringComparison.InvariantCultureIgnoreCase) < 0)
                                            {
                                                resultInsertIndex = i;
                                                break;
                                            }
                                        }

                                        //insert the new result at the found position
                                        Results.Insert(resultInsertIndex, result);
                                    }
                                }

                                // Setting this to true clears Search through the DropDownOpen
                                // setter; last_search is kept, so the cleared text does not
                                // trigger another search.
                                DropDownOpen = true;
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to search");
            }
        }


        #endregion ExecuteSearch

        #region Search
        public string Search
        {
            get { return search; }
            set
            {
                Log.AtDebug(string.Format("Setting Search Text {0}, last{1}", value, last_search));

                Set(ref search, value, nameof(Search));

                // Typing the text already searched does not restart the idle timer.
                if (search != last_search)
                {
                    idle_task.Set();
                }
            }
        }

        /// <summary>
        /// Resets the Search State Machine
        /// </summary>
        public void ResetSearch()
        {
            // Clearing last_search lets the next identical text search again.
            last_search = "";
            DropDownOpen = false;
        }
        #endregion Search              

        #region Results
        public ObservableCollection<SearchResult> Results { get { return elementSearchResults; } }

        bool dropDownOpen = false;
        public bool DropDownOpen
        {
            get { return dropDownOpen; }
            set
            {
                if (Set(ref dropDownOpen, value, nameof(DropDownOpen)))
                {
                    //if the dropdown is open
                    if (dropDownOpen)
                    {
                        // Opening clears the typed text; closing also clears last_search and the
                        // shown results.
                        Search = "";
                    }
                    else
                    {
                        //clear the search UI
                        Search = "";
                        last_search = "";
                        Results.Clear();
                    }
                }
            }
        }
        #endregion Results

        #region LoadData

        protected override void LoadData()
        {
        }

        protected override void ClearData()
        {
        }
        #endregion LoadData


        public IEnumerable<SearchResult> Find(string text)
        {
            // This view model is a search index only by type and cannot be queried as a provider.
            throw new NotSupportedException();
        }
    }
    #endregion SearchViewModel
}
