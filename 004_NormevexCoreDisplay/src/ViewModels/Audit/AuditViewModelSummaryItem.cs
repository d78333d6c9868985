/*
 * Declares an audit summary item that adds no members, handing its store and name unchanged to the
 * base constructor.
 */
namespace Normevex.CoreDisplay.ViewModels.Audit
{
    using Normevex.Core.Interfaces;

    public class AuditViewModelSummaryItem : AuditDataViewModelSummaryItem
    {
        public AuditViewModelSummaryItem(IStore store, string name)
            : base(store, name)
        {
        }
    }
}
