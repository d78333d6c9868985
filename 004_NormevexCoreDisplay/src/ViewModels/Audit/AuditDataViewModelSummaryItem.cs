/*
 * Lists AuditDataSummaryItem records from the store without filtering. Once the items load, it
 * passes each summary's Versions to Versions.Append, starting from the empty list created in the
 * constructor.
 */
using System.Collections.Generic;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels.Audit
{
    using System.Linq;
    using Core.Extensions;

    public class AuditDataViewModelSummaryItem : ViewModel<AuditDataSummaryItem>
    {
        public AuditDataViewModelSummaryItem(IStore store, string name)
            : base(name, store, false, null, r => true)
        {
            Versions = new List<AuditVersionItem>();
        }

        protected override void OnItemsLoaded()
        {
            // The cast throws InvalidCastException if any loaded item is not an
            // AuditDataSummaryItem.
            Items.Each(summary => Versions.Append(((AuditDataSummaryItem)summary).Versions));
        }

        public IList<AuditVersionItem> Versions { get; set; }
    }
}
