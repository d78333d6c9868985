/*
 * View model over TemplateOption records from the given store, named "TemplateOptions" and
 * filtered by the caller's whereClause predicate.
 */
using System;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.ViewModels
{
    public class TemplateOptionsViewModel : ViewModel<TemplateOption>
    {
        public TemplateOptionsViewModel(IStore store, Func<TemplateOption, bool> whereClause)
            : base("TemplateOptions", store, false, null, whereClause)
        {
        }

    }
}
