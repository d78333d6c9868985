/*
 * Answers a global search with help topics. Find asks GetKeywordResults for the stored help
 * keywords that match the text. It then loads all help bookmarks once per call and turns each
 * keyword whose TopicId names a bookmark into a ShowHelp search result. Both lookups read the
 * IStore passed to the constructor. Start does nothing, so the service is ready as soon as it is
 * constructed.
 */
using Normevex.Core.Client.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Core.Client
{
    public class HelpService : ISearchIndex, IClientService
    {
        IStore store;

        public IEnumerable<SearchResult> Find(string text)
        {
            IList<SearchResult> returnList = new List<SearchResult>();

            IEnumerable<HelpKeyword> HelpKeywords = GetKeywordResults(text);
            // When no keyword matches, the bookmark list is never loaded and an empty list is
            // returned.
            if (HelpKeywords.IsNotNull() && HelpKeywords.Count() > 0)
            {
                IList<HelpBookmark> HelpBookmarks = store.All(new HelpBookmark()).ToList();

                //build a search result for each keyword result
                foreach (HelpKeyword keyword in HelpKeywords)
                {
                    // A keyword with no matching bookmark is dropped. Two keywords that point to
                    // the same topic each add a result, so duplicates are not removed.
                    HelpBookmark bm = (from b in HelpBookmarks
                                       where b.Id == keyword.TopicId
                                       select b).FirstOrDefault();
                    if (bm.IsNotNull())
                    {
                        returnList.Add(new SearchResult() { Command = NormevexCommands.ShowHelp, Parameter = bm.Id, Text = bm.DisplayName, Icon = "pack://application:,,,/Normevex.Client.CMS;component/Windows/Icons/Help.png", Category = "help" });
                    }
                }
            }

            return returnList;
        }

        private IEnumerable<HelpKeyword> GetKeywordResults(string search_text)
        {
            IList<HelpKeyword> returnList = new List<HelpKeyword>();

            try
            {
                // Matching runs both ways and ignores case: text "pump" finds keyword "Pumps", and
                // text "pump settings" finds keyword "pump". An empty search text matches every
                // keyword, because IndexOf of an empty string returns 0.
                IEnumerable<HelpKeyword> HelpKeywords = from kw in store.All(new HelpKeyword())
                                                          where kw.Keyword.IndexOf(search_text, StringComparison.OrdinalIgnoreCase) >= 0
                                                              || (search_text.IndexOf(kw.Keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                                                          select kw;

                if (HelpKeywords.IsNotNull())
                {
                    returnList.Append(HelpKeywords);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.AtDebug("GetKeywordResults attempted to search substring out of range or an empty string");
            }

            return returnList;
        }

        #region IClientService Members

        /// <summary>
        /// Nothing to start; results are computed on each Find call.
        /// </summary>
        public void Start()
        { }

        #endregion

        public HelpService(IStore store)
        {
            this.store = store;
        }
    }
}
