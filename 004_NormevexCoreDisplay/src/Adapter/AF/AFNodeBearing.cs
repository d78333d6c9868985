/*
 * Extends the base node values for a bearing element with two element references. After calling
 * base.Validate with the same arguments, it looks up the attribute paths mapped for "First" and
 * "Second". For any non-negative version it then returns values that point those attributes at the
 * first two associated elements.
 */
using System;
using System.Collections.Generic;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using Normevex.Core.DataTranslator;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using OSIsoft.AF.UnitsOfMeasure;
using Normevex.Core.Client.Helpers;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFNodeBearing : AFNode
    {
        public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database,
                                                int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            IList<AFValue> afValues = new List<AFValue>();
            afValues.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap , database, version, associatedInformation, elementMap, extendedProperties, piTagMap));

            string RightVerticalElementName = propertyMap.GetMappedPath("First");
            string LeftVerticalElementName = propertyMap.GetMappedPath("Second");
            // Only a negative version skips the references. Otherwise associatedElements needs at
            // least two entries, or the index throws ArgumentOutOfRangeException.
            if (0 <= version)
            {
                // Index 0 goes to the "First" path, held in RightVerticalElementName, and index 1
                // goes to the "Second" path.
                afValues.Add(new AFValue { Value = associatedElements[0], Attribute = element.Attributes[RightVerticalElementName] });
                afValues.Add(new AFValue { Value = associatedElements[1], Attribute = element.Attributes[LeftVerticalElementName] });
            }

            return afValues;
        }
    }
}
