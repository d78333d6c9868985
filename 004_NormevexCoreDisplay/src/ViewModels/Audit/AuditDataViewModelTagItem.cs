/*
 * View model over AuditDataItem records from the given store, keeping only the records that the
 * caller's where predicate accepts.
 */
using System;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels.Audit
{
    public class AuditDataViewModelTagItem : ViewModel<AuditDataItem>
    {
        public AuditDataViewModelTagItem(IStore store, string name, Func<AuditDataItem, bool> where)
            : base(name, store, false, null, where)
        {
        }
    }
}
