/*
 * Plain data holder for one search hit: a category and display text, an icon string, and a command
 * with the parameter to pass to it when the hit is chosen. The constructor presets NameId to
 * "SearchResult", and every other property starts null.
 */
using System.Windows.Input;

namespace Normevex.Core.Client
{
    #region SearchResult
    public class SearchResult
    {
        #region SearchResult
        public SearchResult()
        {
            NameId = "SearchResult";
        }
        #endregion SearchResult
        #region Category
        public string Category { get; set; }
        #endregion Category
        #region Text
        public string Text { get; set; }
        #endregion Text
        #region Icon
        public string Icon { get; set; }
        #endregion Icon
        #region Command
        public ICommand Command { get; set; }
        #endregion Command
        #region Parameter
        public object Parameter { get; set; }
        #endregion Parameter
        #region NameId
        public string NameId { get; set; }
        #endregion NameId
    }
    #endregion SearchResult
}
