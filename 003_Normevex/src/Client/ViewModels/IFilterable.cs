/*
 * Lets a view model refilter by a property filter string, with an optional flag (default false) to
 * force clearing filtered items.
 */
namespace Normevex.Client.ViewModels
{
    public interface IFilterable
    {
        void UpdateFilter( string propertyFilterValue, bool forceClearFilteredItems = false );
    }
}
