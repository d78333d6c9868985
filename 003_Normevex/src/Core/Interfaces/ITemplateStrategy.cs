/*
 * Reports whether a strategy applies to a set of root relationships, and creates a TemplateResult
 * from a root with template and edit stores.
 */
using Normevex.Core.Domain;
using Normevex.Core.Model;
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface ITemplateStrategy
    {
        bool Applies(IEnumerable<Relationship> roots);
        TemplateResult CreateTemplate(ITemplateRoot root, IStore templateStore, bool replaceAllRoots, IStore editStore);
    }
}
