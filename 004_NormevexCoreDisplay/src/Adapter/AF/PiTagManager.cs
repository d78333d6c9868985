/*
 * Manages PI points through the AF SDK. It finds points by query, creates points in bulk, reads
 * and writes a fixed set of point attributes, and builds setpoint tag names from AF element
 * attributes. Attribute reads and writes go through the PiPointAttributes list, so keys outside it
 * are dropped on create and skipped on save. ResetAttributes gets defaults from a
 * SetpointTagExporter built with the code page given to the constructor, then saves them through
 * SetAttributes and SaveAttributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Model;
using Normevex.Core.Client;
using OSIsoft.AF.PI;
using OSIsoft.AF;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using System.Globalization;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class PiTagManager
    {
        private readonly int defaultCodePage;
        /// <summary>
        /// Attribute names that are loaded, read and saved. Key filtering uses Contains on this
        /// array, which compares strings case-sensitively, so a key such as "EngUnits" is ignored.
        /// </summary>
        public static readonly String[] PiPointAttributes = new [] 
        {
            "pointsource", "ptsecurity", "datasecurity", "engunits", "span",
            "compdev", "excdev", "compressing", "archiving",
            "pointtype", "descriptor", "step", "compmax", "excmax", "excmin",
            "zero", "instrumenttag"
        };
        public static string ServiceTagPrefix = @"SetpointConnector.MainService.";

        public PiTagManager(int codePage)
        {
            defaultCodePage = codePage;    
        }

        public IList<PIPoint> FindPoints(PIServer piServer, IList<PIPointQuery> queryFilters, IList<String> attributeNames)
        {
            return PIPoint.FindPIPoints(piServer, queryFilters, attributeNames).ToList();
        }

        /// <summary>
        /// Each inner sequence is one query; the outer list holds alternatives, so a point matching
        /// any of them is returned. The result is materialized with ToList, as in the overload
        /// above.
        /// </summary>
        public IEnumerable<PIPoint> FindPoints(PIServer piServer, IList<IEnumerable<PIPointQuery>> oredQueryList, IEnumerable<String> attributeNames)
        {
            return PIPoint.FindPIPoints(piServer, oredQueryList, attributeNames).ToList();
        }


        /// <summary>
        /// Builds a map from tag name to its filtered attributes. A later entry with the same
        /// SetpointTagName overwrites an earlier one, so only the last of the duplicates is
        /// created.
        /// </summary>
        public AFListResults<string, PIPoint> CreatePiPoints(PIServer piServer, IList<SetpointTagInformation> piTagInfoList)
        {
            IDictionary<string, IDictionary<string, object>> piTags = new Dictionary<string, IDictionary<string, object>>();
            foreach (var tagInfo in piTagInfoList)
            {
                var tagAttributes = tagInfo.GetAttributes();
                var piPointAttributes = new Dictionary<string, object>();
                foreach (var kvp in tagAttributes)
                {
                    if (PiPointAttributes.Contains(kvp.Key))
                    {
                        piPointAttributes[kvp.Key] = kvp.Value;
                    }
                }

                piTags[tagInfo.SetpointTagName] = piPointAttributes;
            }

            return piServer.CreatePIPoints(piTags);
        }

        /// <summary>
        /// Pairs the point's name and current attributes with the given measurement type id. The
        /// other identifying fields stay empty or Guid.Empty.
        /// </summary>
        public SetpointTagInformation GetPiTagInformation(PIPoint piPoint, Guid measTypeId)
        {
            var attributes = GetAttributes(piPoint);
            return new SetpointTagInformation(string.Empty, Guid.Empty, measTypeId, piPoint.Name, attributes);
        }

        public AFErrors<String> SetAttributes(PIPoint piPoint, SetpointTagInformation tagInformation)
        {
            return SaveAttributes(piPoint, tagInformation.GetAttributes());
        }

        public SetpointTagInformation GetCurrentAttributes(PIPoint piPoint)
        {
            var pointAttributes = GetAttributes(piPoint);
            return new SetpointTagInformation(string.Empty, Guid.Empty, Guid.Empty, string.Empty, pointAttributes);
        }

        /// <summary>
        /// Starts from the point's current attributes and overrides instrumenttag and pointsource.
        /// Nothing is saved here; the result has to be passed to SetAttributes.
        /// </summary>
        public SetpointTagInformation GetUpdatedAttributes(PIPoint piPoint, String instrumentTagId)
        {
            var pointAttributes = GetAttributes(piPoint);
            pointAttributes["instrumenttag"] = instrumentTagId;
            pointAttributes["pointsource"] = "SETPOINT";

            return new SetpointTagInformation(string.Empty, Guid.Empty, Guid.Empty, string.Empty, pointAttributes);
        }

        public void ResetAttributes(Guid recordId, string instrumentTag, IList<Record> configRecords, PIPoint piPoint, Normevex.Core.Client.ITagResolver tagResolver)
        {
            var tagExporter = new SetpointTagExporter(tagResolver, defaultCodePage);
            var defaultAttributes = tagExporter.GetDefaultAttributes(recordId, piPoint.Name, instrumentTag, configRecords);
            SetAttributes(piPoint, defaultAttributes);
        }

        /// <summary>
        /// Attributes are loaded before any are set, and only the names that were set are saved.
        /// This returns null when the save throws, because the exception is logged and swallowed.
        /// </summary>
        public static AFErrors<String> SaveAttributes(PIPoint piPoint, IDictionary<string, object> attributes)
        {
            AFErrors<String> afErrors = null;
            var oldAttributeList = new List<String>();
            // This call sits outside the try, so a failure while loading propagates to the caller.
            piPoint.LoadAttributes(PiPointAttributes);
            foreach (var kvp in attributes)
            {
                if (PiPointAttributes.Contains(kvp.Key))
                {
                    oldAttributeList.Add(kvp.Key);
                    piPoint.SetAttribute(kvp.Key, kvp.Value);
                }
            }

            try
            {
                afErrors = piPoint.SaveAttributes(oldAttributeList.ToArray());
            }
            catch (Exception ex)
            {
                ex.Log("Failed to save pi point attributes for: " + (piPoint?.Name ?? "NULL"));
            }

            return afErrors;
        }

        static IDictionary<string, object> GetAttributes(PIPoint piPoint)
        {
            return piPoint.GetAttributes(PiPointAttributes);
        }

        /// <summary>
        /// Generates the setpoint tag name
        /// </summary>
        /// <param name="provider">Provider</param>
        /// <param name="measurement">Linked measurement</param>
        /// <param name="parent">Linked parent asset</param>
        /// <param name="measTypeOverride">Custom measurement type override</param>
        /// <returns>Generated tag name</returns>
        public static string GetSetpointGeneratedTagName(IProvider provider, Location measurement, Location parent, string measTypeOverride)
        {
            // The tag name is "rack.slot.channel.measType.index". For example, rack "R1", slot 3,
            // channel 2, type "Accel" and index 0 give "R1.3.2.Accel.0". Channel and index default
            // to 0 and the type defaults to empty when their attributes are missing.
            string slot = string.Empty;
            int channel = 0;
            string measId = string.Empty;
            int measIndex = 0;
            
            string rackName = GetRackName(provider, parent.AssetId);

            // Try get slot number from Module, otherwise get slot name from Rack
            var slotAttr = provider.GetAttributeValue(parent.AssetId, "Slot Number", provider.GetServerTime());
            // A slot number is used only if the attribute is a boxed int other than 0. Otherwise,
            // a non-empty "Slot Name" string is used instead.
            if (slotAttr is int && (int)slotAttr != 0)
            {
                slot = ((int)slotAttr).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                var slotNameAttr = provider.GetAttributeValue(parent.AssetId, "Slot Name", provider.GetServerTime()) as String;
                if (slotNameAttr != null && !string.IsNullOrEmpty(slotNameAttr))
                {
                    slot = slotNameAttr;
                }
            }

            // If no slot found - throw an exception
            if (string.IsNullOrEmpty(slot))
            {
                throw new ArgumentException("Could not determine slot value for " + measurement.NameAndPath + " from AF attributes ChannelPropertySlotNumber and ChannelPropertySlotName");
            }

            // Get measurement ordinal
            var chanOrdAttr = provider.GetAttributeValue(parent.AssetId, "Channel Number", provider.GetServerTime());
            if (chanOrdAttr != null)
            {
                // Convert.ToInt32 throws if the attribute value cannot be converted, so a
                // non-numeric channel number stops tag generation.
                channel = Convert.ToInt32(chanOrdAttr);
            }

            // Get measurement type id
            var measIdAttr = provider.GetAttributeValue(measurement.AssetId, "Measurement Type", provider.GetServerTime());
            if (measIdAttr != null)
            {
                measId = measIdAttr.ToString();
            }

            // Get measurement index
            var measIndexAttr = provider.GetAttributeValue(measurement.AssetId, "Measurement Index", provider.GetServerTime());
            if (measIndexAttr != null)
            {
                measIndex = Convert.ToInt32(measIndexAttr);
            }

            // A non-empty override replaces the measurement type read from the measurement
            // element.
            return string.Format("{0}.{1}.{2}.{3}.{4}", rackName, slot, channel, measTypeOverride.IsNotNullOrEmpty() ? measTypeOverride : measId, measIndex);
        }

        /// <summary>
        /// Gets rack name
        /// </summary>
        /// <param name="provider">Provider</param>
        /// <param name="chanId">Channel id</param>
        /// <returns></returns>
        private static string GetRackName(IProvider provider, in Guid<IAsset> chanId)
        {
            // An empty rack name is returned when the RackId attribute is missing or no element
            // has that id. The generated tag then starts with ".".
            string rackName = string.Empty;
            
            // Get parent of channel
            var rackIdAttr = provider.GetAttributeValue(chanId, "RackId", provider.GetServerTime());
            if (rackIdAttr != null)
            {
                // Get parent of parent of channel
                var rack = provider.GetElement(Guid<IAsset>.FromRaw((Guid)rackIdAttr));
                if (rack != null)
                {
                    rackName = rack.Name;
                }
            }

            return rackName;
        }
    }
}
