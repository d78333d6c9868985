/*
 * Defines an audit summary item that adds nothing beyond its data summary base.
 */
namespace Normevex.Client.CMS.ViewModels.Audit
{
    using Normevex.Core.Interfaces;

    public class AuditViewModelSummaryItem : AuditDataViewModelSummaryItem
    {
        /// <summary>
        /// Both arguments go unchanged to the base constructor.
        /// </summary>
        public AuditViewModelSummaryItem(IStore store, string name) : base(store, name)
        {
        }
    }
}
