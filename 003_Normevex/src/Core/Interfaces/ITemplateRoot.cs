/*
 * Marks a template root with a settable TemplateId, a default template query record, and a
 * PreserveFields step taking an index, template and replacement roots, and an optional store.
 */
using Normevex.Core.Model;
using System;
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface ITemplateRoot
    {
        Guid TemplateId { get; set; }
        void PreserveFields(int index, Record templateRoot, Record replacementRoot, IEnumerable<TemplateNode> replacementRoots = null, IStore editStore = null);
        Record GetDefaultTemplateQuery();
    }
}
