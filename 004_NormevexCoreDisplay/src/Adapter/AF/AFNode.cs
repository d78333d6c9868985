/*
 * Builds AF elements and the base set of attribute values for them. Create hands element creation
 * to AFHelper. Validate copies any extended properties onto the element and returns a list with
 * one AFValue: the configured name, aimed at the attribute whose path the property map gives for
 * "ConfiguredName". Validate is virtual, and each subclass shown calls it first with the same
 * arguments before adding its own values.
 */
using System;
using System.Collections.Generic;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFNode
    {
        public AFElement Create(string name, AFDatabase database, AFElement parent, AFElementTemplate template)
        {
            // The helper's out result is discarded, so only the created element reaches the
            // caller.
            return AFHelper.CreateAFElement(database, parent, name, string.Empty, template, out _);
        }

        public virtual IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database,
                                               int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            IList<AFValue> afValues = new List<AFValue>();
            if (extendedProperties != null)
            {
                foreach (KeyValuePair<string, object> item in extendedProperties)
                {
                    // Assigning through the indexer overwrites any existing property with the same
                    // key.
                    element.ExtendedProperties[item.Key] = item.Value;
                }
            }
            string path = propertyMap.GetMappedPath("ConfiguredName");
            AFValue afValue = new AFValue
            { 
                Value = configuredName, 
                Attribute = element.Attributes[path]
            };
            afValues.Add(afValue);
            return afValues;
        }
    }
}
