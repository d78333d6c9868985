/*
 * Subclass of AuditDataViewModelWaveformItem that adds no behaviour; its constructor passes the
 * store, audit service and name straight to the base.
 */
namespace Normevex.CoreDisplay.ViewModels.Audit
{
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    public class AuditViewModelWaveformItem : AuditDataViewModelWaveformItem
    {
        public AuditViewModelWaveformItem(IStore store, IAuditService auditService, string name)
            : base(store, auditService, name)
        {
        }
    }
}
