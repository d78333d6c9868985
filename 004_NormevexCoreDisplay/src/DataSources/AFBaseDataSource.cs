/*
 * Reads asset metadata and point values from an AF hierarchy through an injected provider.
 * Attribute lookup tries a property-map alias first, then a direct attribute name, and finally a
 * depth-first search over nested attributes. GetStatusAttribute and GetSingleValue build on that
 * lookup to pair an element's default value with its Data Status attribute. The property map is
 * fetched from the provider on each access.
 */
using System;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.Time;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.Extensions;
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.DataSources
{
    public class AFBaseDataSource : IClientService
    {
        private readonly IAFProvider afProvider;
        public IAFPIWrapper PIWrapper { get; }
        public PropertyMap PropertyMap => afProvider.GetPropertyMap();

        public AFBaseDataSource(IAFProvider assetProvider, IAFPIWrapper piWrapper, string name = "")
        {
            afProvider = assetProvider;
            PIWrapper = piWrapper;
        }
        /// <summary>
        /// Reads RackId from the element's parent at the current local time. A null value gives the
        /// empty id; any other value is unboxed as a Guid.
        /// </summary>
        public Guid<IAsset> GetRackId(in Guid<IAsset> elementId)
        {
            Guid<IAsset> ret = Guid<IAsset>.Empty;
            var ptElementId = afProvider.GetParent(in elementId);
            var rackId = afProvider.GetAttributeValue(ptElementId, "RackId",
                DateTime.Now, null);
            if (rackId != null)
            {
                ret = new Guid<IAsset>((Guid)rackId);
            }

            return ret;
        }
        /// <summary>
        /// Looks up Data Status on the attribute's owning element. A null attribute gives null, and
        /// an owner that isn't an AFElement also ends in null, because GetAttributeToUse returns
        /// null for a null element.
        /// </summary>
        public AFAttribute GetStatusAttribute(AFAttribute attribute, IAFProvider provider)
        {
            if (attribute != null)
            {
                return GetAttributeToUse(attribute.Element as AFElement, "Data Status", provider);
            }
            return null;
        }

        public void Start()
        {
        }

        /// <summary>
        /// Depth-first search where a match needs the owner's name, a backslash and the child's
        /// name: element Pump with attribute Flow matches Pump\Flow. Only one level of naming is
        /// compared, so a child Status under Flow matches Flow\Status, not a three-part path. The
        /// first match stops the search.
        /// </summary>
        private AFAttribute FindSubAttribute(AFElement attributeOwner, string attributeStringKey)
        {
            AFAttribute ret = null;
            foreach (AFAttribute attribute in attributeOwner.Attributes)
            {
                if (attributeOwner.Name + @"\" + attribute.Name == attributeStringKey)
                {
                    ret = attribute;
                }
                else
                {
                    ret = FindSubAttribute(attribute, attributeStringKey);
                }
                if (ret != null)
                {
                    break;
                }
            }

            return ret;
        }
        private AFAttribute FindSubAttribute(AFAttribute attributeOwner, string attributeStringKey)
        {
            AFAttribute ret = null;
            foreach (AFAttribute attribute in attributeOwner.Attributes)
            {
                ret = (attributeOwner.Name + @"\" + attribute.Name == attributeStringKey) ? attribute : FindSubAttribute(attribute, attributeStringKey);
                if (ret != null)
                {
                    break;
                }
            }

            return ret;
        }
        /// <summary>
        /// Resolution order: an empty key returns the default attribute. Otherwise the key is tried
        /// mapped through the property map, then as a direct name, and if both miss, the nested
        /// search runs.
        /// </summary>
        public AFAttribute GetAttributeToUse(AFElement element, string attributeStringKey, IAFProvider provider)
        {
            AFAttribute ret = null;
            if (element != null)
            {
                ret = element.DefaultAttribute;
                if (attributeStringKey.IsNotNullOrEmpty())
                {
                    ret = null;
                    string mappedPath = PropertyMap.GetMappedPath(attributeStringKey);
                    if (mappedPath.IsNotNullOrEmpty() && element.Attributes.Contains(mappedPath))
                    {
                        ret = element.Attributes[mappedPath];
                    }
                    else if (element.Attributes.Contains(attributeStringKey))
                    {
                        ret = element.Attributes[attributeStringKey];
                    }
                }
            }

            // Also reached with an empty key when there is no default attribute. No candidate path
            // can equal an empty key, since each contains a backslash, so null is returned.
            if (ret == null && element != null)
            {
                ret = FindSubAttribute(element, attributeStringKey);
            }
            return ret;
        }

        /// <summary>
        /// With attribute Speed, a true Is Synchronous gives 'Speed' &gt; 0 and a false one gives
        /// 'Speed' &lt;= 0. A null value converts to false.
        /// </summary>
        public string GetFilterExpression(in Guid<IAsset> id, string attributeName)
        {
            bool isSync = Convert.ToBoolean(afProvider.GetAttributeValue(id, "Is Synchronous", afProvider.GetServerTime(), null));
            return string.Format("'{0}' {1} 0", attributeName, (isSync ? ">" : "<="));
        }

        /// <summary>
        /// Returns null only when the element isn't found. A missing attribute or value, or a
        /// conversion failure (which is logged), leaves the value at 0.0 and the status at 2.
        /// </summary>
        public NormevexValue GetSingleValue(CacheId id, DateTime timestamp, IAFProvider provider)
        {
            NormevexValue ret = null;
            var element = provider.GetAFElement(Guid<IAsset>.FromRaw(id.Id));
            if (element != null)
            {
                var attribute = element.DefaultAttribute;
                double val = 0.0;
                uint status = 2;
                if (attribute != null)
                {
                    AFValue value = attribute.GetValue(new AFTime(timestamp));
                    if (value != null)
                    {
                        try
                        {
                            val = value.ToDouble();
                        }
                        catch (Exception e)
                        {
                            e.Log("AFBaseDataSource::Failed to convert data.");
                        }
                    }
                }

                var statusAttribute = GetStatusAttribute(element.DefaultAttribute, provider);
                if (statusAttribute != null)
                {
                    AFValue value = statusAttribute.GetValue(new AFTime(timestamp));
                    if (value != null)
                    {
                        try
                        {
                            status = value.ToUint();
                        }
                        catch (Exception e)
                        {
                            e.Log("AFBaseDataSource::Failed to convert data");
                        }
                    }
                }
                ret = new NormevexValue(timestamp, val, status);
            }

            return ret;
        }
    }
}
