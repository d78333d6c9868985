/*
 * Builds and maintains the AF element tree for configuration records: channels, their measurements
 * and waveforms, reciprocating throws and cylinders, bearings that pair two channel elements, and
 * asset elements. Most Configure methods follow one pattern: reuse the supplied element or create
 * one, make sure its template is the expected one (or derives from it), store it in afElementMap,
 * then call a Validate step and return its AFValue list. afElementMap is the shared state passed
 * through every call. ConfigureChannel fills it with measurement elements before it looks up the
 * primary measurement element, and ConfigureRecip stores the throw before it creates the cylinder
 * that uses it. channelPaths collects the parent paths of configured channel elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Time;
using OSIsoft.AF.PI;
using OSIsoft.AF.Data;
using Setpoint.Core.Service.Adapter;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public partial class SetpointPiAFManager : IAFManager, IAFManagerEvents
    {
        /// <summary>
        /// Picks the channel template from the config records. The default is HardwareChannel with
        /// an empty key. A HydroChannel record whose ChannelId matches switches to HydroChannel
        /// with a category key. A HydroAsset whose Id equals the channel id switches to RunHistory.
        /// That check runs second, so it wins when both match, but the HydroChannel key set earlier
        /// is kept and passed to GetTemplate with RunHistory.
        /// </summary>
        public AFElementTemplate GetChannelTemplate(Channel channel, IList<Record> configRecords)
        {
            // HardwareChannel is base template for now
            NormevexAFElementType af_elementType = NormevexAFElementType.HardwareChannel;
            string afTemplateKey = string.Empty;
            // check if channel should be HydroChannel
            if (configRecords.OfType<HydroChannel>().Any(rec => rec.ChannelId == channel.Id))
            {
                af_elementType = NormevexAFElementType.HydroChannel;
                afTemplateKey = "Setpoint.Category.Element.HydroChannel";
            }

            if (configRecords.OfType<HydroAsset>().Any(rec => rec.Id == channel.Id))
            {
                af_elementType = NormevexAFElementType.RunHistory;

            }

            return GetTemplate(af_elementType, afTemplateKey);
        }

        /// <summary>
        /// The name is the translated word "Bearing" followed by the two channel element names
        /// joined by " - ", then trimmed. For channels "A" and "B", with "Bearing" translated
        /// unchanged, this gives "Bearing A - B". The element is created under the given parent
        /// with the BearingNavbox template.
        /// </summary>
        private AFElement CreateBearing(AFElement chan1, AFElement chan2, AFElement parent)
        {
            AFNodeBearing afNodeBearing = new AFNodeBearing();
            string name = String.Format("{2} {0} - {1}", chan1.Name, chan2.Name, "Bearing".Translate()).Trim();
            AFElementTemplate afBrgElementTemplate = GetTemplate(NormevexAFElementType.BearingNavbox);
            return afNodeBearing.Create(name, TestDatabase, parent, afBrgElementTemplate);
        }
        /// <summary>
        /// Creates the cylinder element when none is supplied. It enforces the RecipCylinder
        /// template only when an element exists, then validates it against the throw element.
        /// </summary>
        private IList<AFValue> ConfigureRecipCylinder(RecipCylinder recipCylinder, SystemRecord rackRecord, IList<Record> configRecords,
                                                     AFElement element, AFElement recipThrowElement, AFElement rackElement, string rootPath,
                                                     Channel channel, IList<AFElement> assetNodes, IDictionary<Guid, AFElement> afElementMap)
        {
            // add additional rack functionality
            if (element == null) // let PiManager provider suggest the element
            {
                element = CreateRecipCylinder(recipCylinder, configRecords, recipThrowElement, rackElement, rootPath, channel, assetNodes, afElementMap);
            }
            var template = GetTemplate(NormevexAFElementType.RecipCylinder);
            if (element != null)
            {
                UpdateTemplate(element, template);
            }

            // The map entry is written even when element is still null, so later GetElement
            // lookups for this id see that null. Validation is called either way.
            afElementMap[recipCylinder.Id] = element;
            return ValidateRecipCylinder(recipCylinder, rackRecord, configRecords, element, recipThrowElement, afElementMap);
        }

        /// <summary>
        /// Follows the same create-or-reuse pattern as ConfigureRecipCylinder. It also logs the
        /// managed thread id and whether the throw element was created or found, which helps trace
        /// concurrent configuration runs.
        /// </summary>
        private IList<AFValue> ConfigureRecipThrow(RecipThrow recipThrow, SystemRecord rackRecord, IList<Record> configRecords,
                                                     AFElement element, AFElement rackElement, string rootPath,
                                                     Channel channel, IList<AFElement> assetNodes, IDictionary<Guid, AFElement> afElementMap)
        {
            // add additional rack functionality
            var threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            if (element == null) // let PiManager provider suggest the element
            {
                element = CreateRecipThrow(recipThrow, configRecords, rackElement, rootPath, channel, assetNodes, afElementMap);
                Log.AtInfo($"[{threadId}] throw AF element created {element?.Name} ({element?.ID}) for channel {channel.AssetPath}/{channel.Name}");
            }
            else
            {
                Log.AtInfo($"[{threadId}] throw AF element already exists {element?.Name} ({element?.ID}) for channel {channel.AssetPath}/{channel.Name}");
            }
            var template = GetTemplate(NormevexAFElementType.RecipThrow);
            if (element != null)
            {
                UpdateTemplate(element, template);
            }

            afElementMap[recipThrow.Id] = element;
            // When no element could be created, an empty list is returned instead of validating,
            // so callers can append the result without checking it.
            return element == null ? new List<AFValue>() : ValidateRecipThrow(recipThrow, rackRecord, configRecords, element);
        }

        /// <summary>
        /// Marks the element as an asset through an extended property holding the string "True". It
        /// keys the map by the element's own AF ID rather than a record id. It returns no values.
        /// </summary>
        private IList<AFValue> ConfigureAsset(AFElement assetElement, IDictionary<Guid, AFElement> afElementMap)
        {
            assetElement.ExtendedProperties[GetIsAssetProperty()] = true.ToString();
            afElementMap[assetElement.ID] = assetElement;
            var template = GetTemplate(NormevexAFElementType.AFElementAsset);
            // A template is assigned only when the element has none. An existing template is kept
            // even if it is unrelated to AFElementAsset, unlike the UpdateTemplate check used
            // elsewhere.
            if (assetElement.Template == null)
            {
                UpdateTemplate(assetElement, template);
            }
            return new List<AFValue>();
        }

        /// <summary>
        /// Finds or creates the bearing element linking two channel elements. It enforces the
        /// BearingNavbox template, registers the element in the map under its AF ID, and validates
        /// it. When either channel element is missing, it returns an empty list and creates
        /// nothing.
        /// </summary>
        private IList<AFValue> ConfigureBearing(SystemRecord rackRecord, AFElement chan1Element, AFElement chan2Element, 
                                                IDictionary<Guid, AFElement> afElementMap, IList<AFElement> bearingList)
        {
            // check both channel elements exist
            if (chan1Element == null || chan2Element == null)
            {
                return new List<AFValue>();
            }

            // get both channel ids
            Guid chan1Id = Guid.Empty;
            // A channel element without a record-id property leaves its id as Guid.Empty. Such an
            // id matches only bearings whose stored id is also Guid.Empty.
            if (chan1Element.ExtendedProperties.TryGetValue(GetRecordIdProperty(), out object recId))
            {
                // The stored property value must be a boxed Guid; any other type makes this cast
                // throw.
                chan1Id = (Guid)recId;
            }

            Guid chan2Id = Guid.Empty;
            if (chan2Element.ExtendedProperties.TryGetValue(GetRecordIdProperty(), out object recId2))
            {
                chan2Id = (Guid)recId2;
            }

            var bearingElement = bearingList.FirstOrDefault(el =>
            {
                bool speedRef = false;
                if (el.ExtendedProperties.TryGetValue(GetChannel1IdProperty(), out object rec1) &&
                    el.ExtendedProperties.TryGetValue(GetChannel2IdProperty(), out object rec2))
                {
                    // The match depends on order. A bearing stored with the two channels swapped
                    // is not found, so a new one is created for the swapped pair.
                    speedRef = (chan1Id == (Guid)rec1 && chan2Id == (Guid)rec2);
                }

                return speedRef;
            });

            if (bearingElement == null)
            {
                // A new bearing is placed under the first channel's parent, next to that channel
                // element.
                bearingElement = CreateBearing(chan1Element, chan2Element, chan1Element.Parent);
            }

            var bearingTemplate = GetTemplate(NormevexAFElementType.BearingNavbox);
            // This compares templates by plain equality rather than TemplateDerivesFrom. An
            // element with a template derived from BearingNavbox is therefore reset to
            // BearingNavbox itself.
            if (bearingElement != null && bearingElement.Template != bearingTemplate)
            {
                bearingElement.Template = bearingTemplate;
                bearingElement.ApplyChanges();
            }

            if (bearingElement != null)
            {
                afElementMap[bearingElement.ID] = bearingElement;
            }

            return bearingElement == null ? new List<AFValue>() : ValidateBearing(rackRecord, bearingElement, chan1Element, chan2Element);
        }


        /// <summary>
        /// Configures one channel in a fixed order. It resolves or creates the channel element
        /// under a matching parent, then configures its measurements, which fills afElementMap.
        /// Next it looks up the primary measurement element from that map, and finally validates
        /// the channel with it.
        /// </summary>
        public IList<AFValue> ConfigureChannel(Channel channel, SystemRecord rackRecord, IList<Record> configRecords, AFElement element, AFElement rackElement, AFElement speedReferenceElement,
                                               string rootPath, PIServer piServer, IList<AFElement> channelParents, IDictionary<Guid, AFElement> afElementMap, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap,
                                                AFElement relatedThrowElement = null)
        {
            IList<AFValue> returnValues = new List<AFValue>();

            // skip if channel is inactive or no channel has no asset path to configure from
            if (!channel.IsActive || !channel.AssetPath.IsNotNullOrEmpty())
            {
                Log.AtDebug($"Channel record: {channel.AssetPath}\\{channel.Name}({channel.Id}) is not active or asset path is missing");
                return returnValues;
            }

            AFElement lastMatchingParent = null;
            AFElementTemplate channelTemplate = GetChannelTemplate(channel, configRecords);

            if (element == null)
            {
                // The asset path is resolved against the config records, and every '*' is removed
                // before the path is split into parts.
                var resolvedAssetFullPath = channel.AssetPath.ResolvePath(configRecords, channel).Replace("*", "");
                var resolvedAssetPath = string.Join("/", SplitAssetPath(resolvedAssetFullPath));
                // The root path is prefixed unless it is empty or the channel is an overall
                // channel. For example, root "Plant" and resolved "Unit1/Pump" give
                // "Plant/Unit1/Pump".
                var channelPath = (rootPath != string.Empty && !IsOverallChannel(channel)) ? string.Join("/", new List<string> { rootPath, resolvedAssetPath }) : resolvedAssetPath;
                // Each parent's full AF path is cut just after the database name plus one
                // delimiter character, leaving the path below the database. That remainder is
                // split and re-joined with '/' so it can be compared with channelPath in the same
                // format.
                foreach (var myParent in from myParent in channelParents
                                         let startIdx = myParent.GetPath().IndexOf(TestDatabase.Name) + TestDatabase.Name.Length
                                         let myPath = string.Join("/", SplitAssetPath(myParent.GetPath().Remove(0, startIdx + 1))) // byte-wise assetpath comparison depends on '\\' as path delimiter
                                         where myPath == channelPath
                                         select myParent)
                {
                    // Only the first matching parent is used, because the loop breaks right away.
                    // When no parent matches, CreateChannel receives a null parent.
                    lastMatchingParent = lastMatchingParent == null ? myParent : lastMatchingParent;
                    break;
                }
                element = CreateChannel(channel, lastMatchingParent, channelTemplate);
            }

            if (element != null)
            {
                // Records each channel parent path once in channelPaths. Duplicates are skipped by
                // the Contains check.
                UpdateTemplate(element, channelTemplate);
                if (element.Parent != null)
                {
                    string key = element.Parent.GetPath();
                    if (!channelPaths.Contains(key))
                    {
                        channelPaths.Add(key);
                    }
                }
            }

            // link the measuredChannel element to channel
            afElementMap[channel.Id] = element;
            // Measurements must be configured before the primary measurement lookup below, because
            // ConfigureMeasurement and ConfigureWaveform put their elements into afElementMap.
            returnValues.Append(ConfigureAFMeasurements(channel, rackRecord, configRecords, element, speedReferenceElement, piServer, afElementMap, piTagMap));

            AFElement measElement = null;
            // Only the first active-or-not primary measurement of the channel is used. If there is
            // none, measElement stays null and is passed to ValidateChannel as null.
            var measRecord = configRecords.OfType<Measurement>().FirstOrDefault(rec => rec.ChannelId == channel.Id && rec.IsPrimary);
            if (measRecord != null)
            {
                measElement = GetElement(measRecord.Id, afElementMap);
            }

            Log.AtDebug($"Validating channel record: {channel.AssetPath}\\{channel.Name}({channel.Id}) with element: {element?.GetPath()}");
            // Validation runs only for an existing element. A channel whose element could not be
            // created contributes only its measurement values.
            if (element != null)
            {
                returnValues.Append(ValidateChannel(channel, rackRecord, configRecords, element, rackElement, speedReferenceElement, measElement, relatedThrowElement, afElementMap));
            }

            return returnValues;
        }

        /// <summary>
        /// Builds three calculated air-gap measurements (minimum, maximum, average) for a hydro
        /// generator channel, each with a new id. The unit comes from HydroGeneratorUnits, or is
        /// unitless when that entry is null. Average is the primary measurement with index 0.
        /// Minimum and maximum get the hidden index, so only the average is shown.
        /// </summary>
        private IList<Measurement> CreateHydroGeneratorMeasurements(Guid channelId)
        {
            var unitId = HydroGeneratorUnits[channelId] == null ? Unit.UnitlessId : HydroGeneratorUnits[channelId].UnitId;
            // create measurements for calculated air gaps
            var measTypeIds = new List<Guid>
            {
                CalculatedDescriptor.MinimumAirGapTypeId,
                CalculatedDescriptor.MaximumAirGapTypeId,
                CalculatedDescriptor.AverageAirGapTypeId
            };

            var calculatedMeasurements = measTypeIds.Select(measTypeId => new Measurement
            {
                Id = CoreExtensions.GenerateGuid(),
                ChannelId = channelId,
                UnitId = unitId,
                TypeId = measTypeId,
                DisplayName = CalculatedDescriptor.GetMeasurementType(measTypeId).Name,
                IsActive = true,
                IsPrimary = measTypeId == CalculatedDescriptor.AverageAirGapTypeId,
                Index = measTypeId != CalculatedDescriptor.AverageAirGapTypeId ? Measurement.HiddenMeasurement : 0
            }).ToList();

            return calculatedMeasurements;
        }

        /// <summary>
        /// Collects the channel's measurements plus, when a RollingElementBearing uses this channel
        /// as its hardware channel, the measurements whose ParentId is the adapted channel. Each
        /// qualifying measurement is then configured as a waveform or scalar element.
        /// </summary>
        private IList<AFValue> ConfigureAFMeasurements(Channel channel, SystemRecord rackRecord, IList<Record> configRecords, AFElement element, AFElement speedReferenceElement, PIServer piServer, IDictionary<Guid, AFElement> afElementMap, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            IList<AFValue> returnValues = new List<AFValue>();

            // Find all measurements for channel
            var channelMeasurements = configRecords.OfType<Measurement>().Where(m => m.ChannelId == channel.Id).ToList();

            // include the measurements of the adapted channel of a rolling element bearing
            var rebRecord = configRecords.OfType<RollingElementBearing>().FirstOrDefault(r => r.HardwareChannelId == channel.Id);
            if (rebRecord != null)
            {
                var adaptedRecord = configRecords.OfType<Channel>().FirstOrDefault(c => c.Id == rebRecord.AdaptedChannelId);
                if (adaptedRecord != null)
                {
                    var adaptedMeasurements = configRecords.OfType<Measurement>().Where(m => m.ParentId == adaptedRecord.Id);
                    channelMeasurements.AddRange(adaptedMeasurements);
                }
            }

            // Loop through all channel measurements and add as scalar or waveform attribute(s)
            foreach (var meas in channelMeasurements)
            {
                var waveform = configRecords.OfType<Waveform>().FirstOrDefault(wf => wf.MeasurementId == meas.Id);
                // A measurement must be active. A hidden one is still configured when a Waveform
                // record refers to it.
                if (meas.IsActive && (waveform != null || !meas.IsHidden))
                {
                    var measElement = GetElement(meas.Id, afElementMap);
                    // ConfigurationHelper decides between waveform and scalar handling. The
                    // waveform found above is passed along as it is.
                    if (ConfigurationHelper.IsWaveformMeasurement(meas, configRecords))
                    {
                        returnValues.Append(ConfigureWaveform(waveform, meas, rackRecord, configRecords, measElement, element, speedReferenceElement, piServer, afElementMap, piTagMap));
                    }
                    else
                    {
                        returnValues.Append(ConfigureMeasurement(meas, rackRecord, configRecords, measElement, element, speedReferenceElement, piServer, afElementMap, piTagMap));
                    }
                }

            }
            return returnValues;
        }

        /// <summary>
        /// The throw is handled first, so that recipThrowElement is available when the cylinder is
        /// created. Both elements are returned through the ref parameters by reading them back from
        /// afElementMap.
        /// </summary>
        private IList<AFValue> ConfigureRecip(Channel channel, SystemRecord rackRecord, RecipThrow recipThrow, RecipCylinder recipCylinder, IList<Record> configRecords, AFElement rackElement,
            string rootPath, IList<AFElement> assetNodes, IDictionary<Guid, AFElement> afElementMap, ref AFElement recipCylinderElement, ref AFElement recipThrowElement)
        {
            IList<AFValue> returnValues = new List<AFValue>();

            if (recipThrow != null)
            {
                AFElement throwElement = GetElement(recipThrow.Id, afElementMap);
                returnValues.Append(ConfigureRecipThrow(recipThrow, rackRecord, configRecords, throwElement, rackElement, rootPath, channel, assetNodes, afElementMap));
                recipThrowElement = GetElement(recipThrow.Id, afElementMap);
            }
            if (recipCylinder != null)
            {
                // An already mapped cylinder element is reused. Otherwise one is created. Unlike
                // ConfigureRecipCylinder, this path neither updates the template nor validates, so
                // returnValues holds only the throw's results.
                AFElement cylinderElement = GetElement(recipCylinder.Id, afElementMap) ?? CreateRecipCylinder(recipCylinder, configRecords, recipThrowElement, rackElement, rootPath, channel, assetNodes, afElementMap);
                afElementMap[recipCylinder.Id] = cylinderElement;
                recipCylinderElement = GetElement(recipCylinder.Id, afElementMap);
            }
            return returnValues;
        }

        /// <summary>
        /// Replaces the template only when the current one neither equals the target nor derives
        /// from it. A more specific derived template is therefore kept. ApplyChanges commits the
        /// assignment to the element.
        /// </summary>
        private static void UpdateTemplate(AFElement element, AFElementTemplate template)
        {
            if (!TemplateDerivesFrom(element.Template, template))
            {
                element.Template = template;
                element.ApplyChanges();
            }
        }

        /// <summary>
        /// Walks the BaseTemplate chain upward from the current template. For a chain C → B → A,
        /// target A yields true and any template outside the chain yields false. A null current
        /// template yields false, so UpdateTemplate always assigns one.
        /// </summary>
        private static bool TemplateDerivesFrom(AFElementTemplate currentTemplate, AFElementTemplate baseTemplate)
        {
            var isDerivedFrom = false;
            var candidateTemplate = currentTemplate;
            while (candidateTemplate != null && !isDerivedFrom)
            {
                if (candidateTemplate == baseTemplate)
                {
                    isDerivedFrom = true;
                }
                candidateTemplate = candidateTemplate.BaseTemplate;
            }
            return isDerivedFrom;
        }

        /// <summary>
        /// The waveform element is created under the channel element and mapped by the measurement
        /// id, not the waveform id. Validation runs even when no element could be created.
        /// </summary>
        private IList<AFValue> ConfigureWaveform(Waveform waveform, Measurement measurement, SystemRecord rackRecord, IList<Record> configRecords, AFElement element, AFElement channelElement,
            AFElement speedReferenceElement, PIServer piServer, IDictionary<Guid, AFElement> afElementMap, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            // add additional record functionality
            if (element == null) // let PiManager provider suggest the element
            {
                element = CreateWaveform(measurement, channelElement);
            }
            var template = GetTemplate(NormevexAFElementType.AFWaveformAssetAttribute);
            if (element != null)
            {
                UpdateTemplate(element, template);
            }

            afElementMap[measurement.Id] = element;
            return ValidateWaveform(waveform, measurement, rackRecord, configRecords, element, speedReferenceElement, piServer, piTagMap);
        }

        /// <summary>
        /// This is the scalar counterpart of ConfigureWaveform. It uses the
        /// AFMeasurementAssetAttribute template and also maps the element by the measurement id.
        /// </summary>
        private IList<AFValue> ConfigureMeasurement(Measurement measurement, SystemRecord rackRecord, IList<Record> configRecords, AFElement element, AFElement channelElement,
            AFElement speedReferenceElement, PIServer piServer, IDictionary<Guid, AFElement> afElementMap, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            // add additional record functionality
            if (element == null) // let PiManager provider suggest the element
            {
                element = CreateMeasurement(measurement, channelElement);
            }
            var template = GetTemplate(NormevexAFElementType.AFMeasurementAssetAttribute);
            if (element != null)
            {
                UpdateTemplate(element, template);
            }

            afElementMap[measurement.Id] = element;
            return ValidateMeasurement(measurement, rackRecord, configRecords, element, speedReferenceElement, piServer, piTagMap);
        }

        /// <summary>
        /// Tags the cylinder element with the rack id and its record id as extended properties. The
        /// throw element is passed as its only related element, and AFNodeRecipCylinder.Validate
        /// produces the values.
        /// </summary>
        private IList<AFValue> ValidateRecipCylinder(RecipCylinder recipCylinder, SystemRecord rackRecord, IList<Record> configRecords,
                                                    AFElement element, AFElement recipThrowElement, IDictionary<Guid, AFElement> afElementMap)
        {
            AFNodeRecipCylinder afNodeRecipCyl = new AFNodeRecipCylinder();
            Dictionary<string, object> extPropsToAdd = new Dictionary<string, object>
            {
                {GetRackIdProperty(), rackRecord.Id},
                {GetRecordIdProperty(), recipCylinder.Id},
            };

            return afNodeRecipCyl.Validate(element, recipCylinder, recipCylinder.DisplayName, configRecords, new List<AFElement> { recipThrowElement },
                                        myPropertyMap, TestDatabase, GetVersion(), null, afElementMap, extPropsToAdd, null);

        }
        /// <summary>
        /// Works like ValidateRecipCylinder, but passes no related elements and no element map to
        /// AFNodeRecipThrow.Validate.
        /// </summary>
        private IList<AFValue> ValidateRecipThrow(RecipThrow recipThrow, SystemRecord rackRecord, IList<Record> configRecords,
                                                    AFElement element)
        {
            AFNodeRecipThrow afNodeRecipThrow = new AFNodeRecipThrow();
            Dictionary<string, object> extPropsToAdd = new Dictionary<string, object>
            {
                {GetRackIdProperty(), rackRecord.Id},
                {GetRecordIdProperty(), recipThrow.Id},
            };

            return afNodeRecipThrow.Validate(element, recipThrow, recipThrow.DisplayName, configRecords, null,
                                        myPropertyMap, TestDatabase, GetVersion(), null, null, extPropsToAdd, null);
        }
    }
}
