/*
 * Event-view model built from a store and a name, with a filter that accepts every record.
 */
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.ViewModels.Audit
{
    public  class AuditViewModelEventData : ViewModel<EventView>
    {
        public AuditViewModelEventData(IStore store, string name) : base(name, store, false, null, r => true)
        {            
        }

    }
}
