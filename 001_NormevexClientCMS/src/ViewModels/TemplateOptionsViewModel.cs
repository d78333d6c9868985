/*
 * Binds TemplateOption records from the given store under the name TemplateOptions, with a
 * validator that accepts every item.
 */
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
    public class TemplateOptionsViewModel : ViewModel<TemplateOption>
    {
        public TemplateOptionsViewModel(IStore store)
            : base("TemplateOptions", store, false, false, onValidate: (to, s) => true)
        {
        }
    }
}
