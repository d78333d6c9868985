/*
 * Derives generic configuration from config records and lists required attributes as name and bool
 * pairs, either for a location type or for a list of category names.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface ISetpointConfigExtractor
    {
        IList<Record> ExtractGenericConfig(IList<Record> configRecords);
        IList<Tuple<string, bool>> RequiredAttributesForType(Location loc);
        IList<Tuple<string, bool>> RequiredAttributesPerCategory(IList<string> categoryList);
    }
}
