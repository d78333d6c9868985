/*
 * Text search contract: Find returns the SearchResult matches for a string.
 */
using System.Collections.Generic;

namespace Normevex.Core.Client.ViewModels
{
    public interface ISearchIndex
    {
        IEnumerable<SearchResult> Find( string text );
    }
}
