/*
 * Declares extracting configuration records for a list of root locations into one Record list.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Events;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IConfigExtractor
    {
        IList<Record> ExtractConfigForNode(IList<Location> roots);
    }
}
