/*
 * View model over AuditDataPerformanceItem records from the given store, named by the caller, with
 * the filter r => true accepting every record.
 */
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels.Audit
{
    using Core.Domain.CMS;

    public class AuditDataViewModelPerformanceTagItem : ViewModel<AuditDataPerformanceItem>
    {
        public AuditDataViewModelPerformanceTagItem(IStore store, string name)
            : base(name, store, false, null, r => true)
        {
        }
    }
}
