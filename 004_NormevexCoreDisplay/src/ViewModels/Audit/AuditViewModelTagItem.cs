/*
 * Audit tag view model that passes the base a filter keeping only records whose IsStaticData flag
 * is set.
 */
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels.Audit
{
    public class AuditViewModelTagItem : AuditDataViewModelTagItem
    {
        public AuditViewModelTagItem(IStore store, string name)
            : base(store, name, r => r.IsStaticData)
        {
        }
    }
}
