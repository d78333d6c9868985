using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using OSIsoft.AF.Asset;
using OSIsoft.AF;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Creates the Asset Node element.
    /// </summary>
    public class AFNodeAsset
    {
        public const int _maxNumberOfDiagramVariables = 26;

        public AFNodeAsset()
        {
        }

        /// <summary>Creates Asset element under node.</summary>
        /// <param name="assetElement">Original asset element</param>
        /// <param name="type">Node type to build</param>
        /// <param name="database">Target database</param>
        /// <param name="parent">Parent asset</param>
        /// <param name="template">Template to use</param>
        /// <returns>Created asset element</returns>
        public AFElement Create(AFElement assetElement, NormevexAFElementType type, AFDatabase database, AFElement parent, AFElementTemplate template)
        {
            AFElement asset = null;
            
            if (NormevexAFElementType.ASSET == type)
            {
                // The name is the translated "Asset" label plus the source element name. Create
                // returns null for any type other than ASSET.
                string assetName = string.Format("{0} - {1}", "Asset".Translate(), assetElement.Name).Trim();
                bool created = false;
                asset = AFHelper.CreateAFElement(database, parent, assetName, assetName, template, out created);
            }

            return asset;
        }

        /// <summary>
        /// Updates additional properties of asset elementsoriginal asset element.
        /// </summary>
        /// <param name="assetElement">Original asset element</param>
        /// <param name="assetReferenceElement">Referenece asset</param>
        /// <param name="channelTemplate">Channel template</param>
        /// <param name="type">Element type</param>
        /// <param name="cultureInfo">Culture to use when updating asset attribute values.</param>
        /// <param name="version">Client version</param>
        /// <param name="elementMap">Client elements map</param>
        /// <param name="extendedProperties">Updated extended properties</param>
        /// <returns>List of AFValues to update</returns>
        public System.Collections.Generic.IList<AFValue> Validate(AFElement assetElement, AFElement assetReferenceElement, AFElementTemplate channelTemplate, NormevexAFElementType type, System.Globalization.CultureInfo cultureInfo, int version, System.Collections.Generic.IDictionary<System.Guid, AFElement> elementMap, System.Collections.Generic.IDictionary<string, object> extendedProperties)
        {
            System.Collections.Generic.List<OSIsoft.AF.Asset.AFValue> updateValuesList = new System.Collections.Generic.List<AFValue>();

            if (NormevexAFElementType.ASSET == type)
            {
                // Extended properties are copied onto the reference element, and existing keys are
                // overwritten.
                foreach (System.Collections.Generic.KeyValuePair<string, object> extendedProperty in extendedProperties)
                {
                    assetReferenceElement.ExtendedProperties[extendedProperty.Key] = extendedProperty.Value;
                }

                System.Collections.Generic.ICollection<OSIsoft.AF.Asset.AFElement> globalChannelElements = elementMap.Values;
                // Keeps only elements using the channel template whose ancestor chain, including
                // themselves, reaches assetElement. It walks parents until it finds the asset or
                // reaches the root.
                System.Collections.Generic.List<OSIsoft.AF.Asset.AFElement> channelList = globalChannelElements.Where(el =>
                    {
                        System.Boolean isChannel = false;

                        if (el.Template == channelTemplate)
                        {
                            AFElement channelElement = el;

                            while (!isChannel && null != channelElement)
                            {
                                if (channelElement == assetElement)
                                {
                                    isChannel = true;
                                }
                                else
                                {
                                    channelElement = channelElement.Parent;
                                }
                            }
                        }

                        return isChannel;
                    }).ToList<OSIsoft.AF.Asset.AFElement>();

                // create PropertyMap in advance, so it is only initialized once and not in the ProcessDiagramElement loop
                var propertyMap = new Normevex.Core.DataTranslator.PropertyMap(cultureInfo);

                // Update with asset reference element
                if (18 <= version)
                {
                    updateValuesList.Add(new AFValue { Value = assetElement, Attribute = assetReferenceElement.Attributes["Asset Reference"] });
                }

                // do the diagram channel list magic 
                ProcessDiagramElement(propertyMap, assetReferenceElement, channelList);
            }

            return updateValuesList;
        }

        /// <summary>
        /// Compose aggregate diagram nodes.
        /// </summary>
        /// <param name="propertyMap">PropertyMap</param>
        /// <param name="diagramElement">Diagram element</param>
        /// <param name="channelList">List of channel elements on diagram</param>
        void ProcessDiagramElement(Normevex.Core.DataTranslator.PropertyMap propertyMap , OSIsoft.AF.Asset.AFElement diagramElement, System.Collections.Generic.IList<OSIsoft.AF.Asset.AFElement> channelList)
        {
            string mappedPath = propertyMap.GetMappedPath("Aggregate Status", 0);

            string diagramStatusMask = propertyMap.GetMappedPath("Status Mask", 0);

            // A=0011;
            string agrVariables = string.Format("A={0};", diagramStatusMask);

            // Adding subformulas for each aggregate node
            char originalVars = 'B';
            int index = 0;
            string mainFormulaPart = "";

            string mainFormulaTop = "[A AND (0";
            string mainFormulaBottom = ")]";

            // NOTE: Divide channels into equal groups due to limitation on the max arguments AF allows.
            int numberDiagramNodes = channelList.Count / _maxNumberOfDiagramVariables + 1;
            // The main formula names node variables from 'B' upward, and 'A' is the status mask,
            // so at most 25 nodes fit before the names run past 'Z'. Channels beyond 25 * 26 = 650
            // are then dropped from the aggregate.
            if (numberDiagramNodes > 25)
            {
                Core.Log.AtWarning("AFHierarchyBuilder::UpdateDiagramNodes::Too many channels exist under this diagram node: " + channelList.Count);
                numberDiagramNodes = 25;
            }

            for (int outerIdx = 0; outerIdx < numberDiagramNodes; outerIdx++)
            {
                // Each node takes the next slice of 26 channels in channel list order. An empty
                // slice still yields the formula "[0]".
                List<AFElement> aggregateList = channelList.Skip(outerIdx * _maxNumberOfDiagramVariables).Take(_maxNumberOfDiagramVariables).ToList<AFElement>();

                // Formula
                string vars;
                string form;
                GetAggregateStatusFormula(propertyMap, aggregateList, out vars, out form);

                string current = mappedPath + " " + (outerIdx + 1);

                AFAttribute agr;

                // Existing numbered attributes are reused, so repeated runs rewrite their formula
                // in place rather than adding duplicates.
                if (diagramElement.Attributes.Contains(current))
                {
                    agr = diagramElement.Attributes[current];
                }
                else
                {
                    agr = diagramElement.Attributes.Add(current);
                }

                // aggregate type
                String fullFormula = vars + form;
                AFHelper.SetDataReferenceType(agr, "Formula", fullFormula, string.Empty);

                // Node 1 is B, node 2 is C and so on, matching the suffix of the attribute name.
                char aggregateVariable = System.Convert.ToChar(originalVars + index);
                agrVariables = agrVariables + (string.Format("{0}={1};", aggregateVariable, agr.Name));
                mainFormulaPart += (string.Format(" or {0}", aggregateVariable));
                index++;
            }

            // combination of the c1, c2 etc with or
            string mainFormula = mainFormulaTop + mainFormulaPart + mainFormulaBottom;
            // Final form is "A=mask;B=Aggregate Status 1;...;[A AND (0 or B or C)]". The mask is
            // ANDed with the OR of all sub-aggregates, and the attribute named by mappedPath must
            // already exist with a data reference.
            diagramElement.Attributes[mappedPath].DataReference.ConfigString = (agrVariables + mainFormula);

            // cleanup: remove remaining nodes (no longer channels there since last adaptive config run)
            for (int idx = numberDiagramNodes; idx < 25; idx++)
            {
                string current = mappedPath + " " + (idx + 1);
                if (diagramElement.Attributes.Contains(current))
                {
                    diagramElement.Attributes.Remove(current);
                }
            }
        }

        /// <summary>
        /// Builds the diagram agg status formula.
        /// </summary>
        /// <param name="propertyMap">PropertyMap</param>
        /// <param name="channelList">List of channel elements</param>
        /// <param name="variables">AF variable definitions of the channels</param>
        /// <param name="formula">AF composition of diagram aggregated status formula</param>
        void GetAggregateStatusFormula(Normevex.Core.DataTranslator.PropertyMap propertyMap, System.Collections.Generic.IList<AFElement> channelList, out string variables, out string formula)
        {
            char variable = 'A';
            int idx = 0;
            variables = String.Empty;
            string formulaVariables = string.Empty;
            string mainFormulaTop = "[0";
            string mainFormulaBottom = "]";

            foreach (AFElement channelElement in channelList)
            {
                // Callers pass slices of at most 26 items, so this only trips on a longer list.
                // Variables run A..Z, which is 26 names.
                if (idx >= _maxNumberOfDiagramVariables)
                {
                    Core.Log.AtWarning("AFHierarchyBuilder::UpdateDiagramNodes::Too many channels exist under this diagram node: " + channelList.Count);
                    break;
                }

                char currentVariable = System.Convert.ToChar(variable + idx);
                string autoAttrName = propertyMap.GetMappedPath("Status", 0);
                // Each channel's status attribute is referenced by its element path and mapped
                // attribute name, e.g. "A=\\path|Status;".
                variables += String.Format("{0}={1}|{2};", currentVariable, channelElement.GetPath(), autoAttrName);
                formulaVariables += (string.Format(" or {0}", currentVariable));
                idx++;
            }

            // The leading 0 keeps the OR expression valid when the list is empty.
            formula = mainFormulaTop + formulaVariables + mainFormulaBottom;
        }
    }
}
