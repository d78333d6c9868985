/*
 * Records the configuration of broadband channels as AuditDynamicChannelConfigItem records in the
 * audit store. GetExportIds returns the distinct broadband channels under each root, and only for
 * ranged AuditWaveformData exports. For each channel, ExportInner reads the number, slot, type and
 * transducer attributes. When the channel's parent is a Group element, it also reads the
 * collection rate, change threshold and storage unit from that parent. Records are collected in a
 * list and written with one AddMany call after the loop, so a cancelled run stores nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataExporters
{
    public class ChannelConfigExporter : BaseDataExporter
    {
        /// <summary>
        /// This store receives the AddMany call at the end of ExportInner. It is held here because
        /// the base constructor is given nulls.
        /// </summary>
        private readonly IStore auditStore;

        public ChannelConfigExporter(IProvider provider, IStore auditStore)
            : base(provider, null, null, null, null)
        {
            this.auditStore = auditStore;
        }

        protected override bool ExportInner(
            IList<CacheId> idRangeList,
            IList<CacheId> idSingleList,
            IList<DateTime> timeList,
            IList<ITimeService> timeSourceList,
            Action<int, int> progress,
            System.Threading.CancellationTokenSource cancellationToken)
        {
            // Records are buffered so the store receives a single batch. A channel that throws is
            // logged and left out, and the remaining channels continue.
            IList<Record> allRecords = new List<Record>();
            
            // Iterate over all channels to export configuration
            foreach (var item in idRangeList)
            {
                try
                {
                    // Cancellation is checked before each channel. Returning false drops every
                    // record gathered so far, because nothing is written until after the loop.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    Log.AtDebug(string.Format("Exporter::Exporting config for {0} ({1})",
                        Provider.GetPath(Guid<IAsset>.FromRaw(item.Id)), item.Id));

                    // These defaults remain in the record whenever an attribute has no value: 0
                    // for the numbers, 0.0 for the floats and an empty string for the text fields.
                    var number = 0;
                    var slot = 0;
                    var minimumRate = 0.0f;
                    var changeThreshold = 0.0f;
                    var storedUnits = string.Empty;
                    var channelType = string.Empty;
                    var transducer = string.Empty;

                    // Get attributes
                    var chanNumObject = Provider.GetAttributeValue(Guid<IAsset>.FromRaw(item.Id), "Channel Number", 
                        Provider.GetServerTime());

                    if (chanNumObject.IsNotNull())
                    {
                        // Convert.ToInt32 throws on a value it cannot convert. The catch below
                        // then logs the error and skips the whole channel.
                        number = Convert.ToInt32(chanNumObject);
                    }

                    var slotNumObject = Provider.GetAttributeValue(Guid<IAsset>.FromRaw(item.Id), "Slot Number", 
                        Provider.GetServerTime());

                    if (slotNumObject.IsNotNull())
                    {
                        slot = Convert.ToInt32(slotNumObject);
                    }

                    // Channel Type may be stored as an id or as a name
                    var channelTypeObject = Provider.GetAttributeValue(Guid<IAsset>.FromRaw(item.Id), "Channel Type", 
                        Provider.GetServerTime());

                    if (channelTypeObject.IsNotNull())
                    {
                        // A Guid is looked up in the channel type list held by the NormevexCmsTime
                        // store. If no match is found, the type stays empty.
                        if (channelTypeObject is Guid)
                        {
                            // resolve guid to name
                            var channelTypeList = Normevex.Core.Client.Helpers.All.AllStores[Stores.NormevexCmsTime].All(
                                new ChannelType());

                            // The full ChannelType list is loaded for each channel whose type is
                            // stored as a Guid, and the first record with a matching Id supplies
                            // the name.
                            var channelTypeRecord = channelTypeList.FirstOrDefault(ct => ct.Id == (Guid)channelTypeObject);

                            if (channelTypeRecord.IsNotNull())
                            {
                                channelType = channelTypeRecord.Name;
                            }
                        }
                        else
                        {
                            // A value that is not a Guid is used through ToString, so a stored
                            // type name passes through unchanged.
                            channelType = channelTypeObject.ToString();
                        }
                    }

                    var transducerObject = Provider.GetAttributeValue(Guid<IAsset>.FromRaw(item.Id), "Transducer", 
                        Provider.GetServerTime());

                    if (transducerObject.IsNotNull())
                    {
                        transducer = transducerObject.ToString();
                    }
                    
                    // Get parent element of channel to read attributes about cycle and trigger
                    var parentObject = Provider.GetElement(Provider.GetParent(Guid<IAsset>.FromRaw(item.Id)));

                    // Parent attributes are read only when the parent is a Group. For any other
                    // parent, or none, the rate, threshold and unit stay at 0, 0 and empty.
                    if (parentObject.IsNotNull() && Provider.IsTypeOf(parentObject, NormevexAFElementType.Group))
                    {
                        // Get configured minimum minutes for waveform
                        var configuredMinimumMinutesObj = Provider.GetAttributeValue(parentObject.AssetId, 
                            "Minimum Collection Rate", Provider.GetServerTime());

                        if (configuredMinimumMinutesObj.IsNotNull())
                        {
                            // Convert.ToSingle throws on a value it cannot convert, which drops
                            // this channel just as a bad channel number does.
                            minimumRate = Convert.ToSingle(configuredMinimumMinutesObj);
                        }

                        // Get configured percent change threshold
                        var changeThresholdObj = Provider.GetAttributeValue(parentObject.AssetId,
                            "Change Threshold", Provider.GetServerTime());

                        if (changeThresholdObj.IsNotNull())
                        {
                            changeThreshold = Convert.ToSingle(changeThresholdObj);
                        }

                        // Get configured storage unit
                        var storedUnitObj = Provider.GetAttributeValue(parentObject.AssetId,
                            "Scale Factor UOM", Provider.GetServerTime());

                        if (storedUnitObj.IsNotNull())
                        {
                            storedUnits = storedUnitObj.ToString();
                        }
                    }
                    
                    // Construct the actual export item to be store in database
                    var exportItem = new AuditDynamicChannelConfigItem
                    {
                        Id = Guid.NewGuid(),
                        Active = true,
                        AssetPath = Provider.GetPath(Guid<IAsset>.FromRaw(item.Id)),
                        ChannelName = Provider.GetName(Guid<IAsset>.FromRaw(item.Id)),
                        ChannelNumber = number,
                        ChannelType = channelType,
                        ConfiguredMinimumMinutesForWaveform = minimumRate,
                        ConfiguredPercentChangeThreshold = changeThreshold,
                        SlotNumber = slot,
                        Transducer = transducer,
                        StoredUnit = storedUnits
                    };

                    // Path and name are fetched from the provider again rather than reused from
                    // the debug log line. Active is set to true on every record.
                    allRecords.Add(exportItem);
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to export channel config: " + item.Id);
                }
            }

            // AddMany is skipped when no record was built. The method still returns true even if
            // every channel failed and was only logged.
            if (allRecords.Count > 0)
            {
                auditStore.AddMany(allRecords);
            }

            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();

            // Only support channel config export for audit waveform data ranges
            if (exportType != ExportType.AuditWaveformData || !isRange)
            {
                return result;
            }
            
            // Find all channel ids
            rootList.Each(root =>
            {
                // Each channel becomes a CacheId with an empty second Guid.
                var chanList = Provider.GetElements(root.AssetId, NormevexAFElementType.BroadbandChannel);

                foreach (var chanObject in chanList)
                {
                    result.Add(new CacheId(chanObject.AssetId, Guid.Empty));
                }
            });

            // Distinct uses CacheId equality to drop repeated ids, such as a channel reached from
            // two overlapping roots.
            return result.Distinct().ToList();
        }
    }
}
