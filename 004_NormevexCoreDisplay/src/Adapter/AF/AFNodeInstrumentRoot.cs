/*
 * Supplies attribute values for the instrument root element. It adds no attributes of its own and
 * relies entirely on AFNode.Validate.
 */
using System;
using System.Collections.Generic;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFNodeInstrumentRoot : AFNode
    {
        public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database,
                                                int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            var afValues = new List<AFValue>();
            // The base call also copies any extended properties onto the element, so that side
            // effect still happens even though this class adds no values.
            afValues.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));
            return afValues;
        }
    }
}
