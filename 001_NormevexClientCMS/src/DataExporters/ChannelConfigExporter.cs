/*
 * Writes one audit record per channel describing its configuration, built from asset attributes
 * read at the provider's server time. GetExportIds supplies channel and Aieon elements under each
 * root only for machine exports as range ids, and ExportInner walks those ids, reading channel
 * number, slot, channel type and transducer from the channel and collection rate, change threshold
 * and unit from its first child asset. Records are gathered in memory and written to the audit
 * store in one call at the end. The base is built with null data sources and buffer service, so
 * Export's flush is skipped, and with no active data source and no single ids GetSampleCount is 0
 * and Get is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Helpers;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core.TranslationHelpers;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.DataExporters
{
    /// <summary>
    /// Exports the configuration data
    /// </summary>
    public class ChannelConfigExporter : BaseDataExporter
    {
        /// <summary>
        /// Receives the collected audit records at the end of each export.
        /// </summary>
        private readonly IStore auditStore;

        public ChannelConfigExporter(IProvider provider, IStore auditStore)
            : base(provider, null, null, null, null)
        {
            this.auditStore = auditStore;
        }
        
        /// <summary>
        /// Only idRangeList is used; single ids, time lists and time sources play no part in a
        /// configuration snapshot.
        /// </summary>
        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList,
                                            IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)

        {
            IList<Record> auditList = new List<Record>();
            foreach (var channelCacheId in idRangeList)
            {
                try
                {
                    // Cancellation returns false before the store is written, so records already
                    // built for earlier channels are discarded.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    Log.AtDebug($"Exporter::Exporting config for {this.Provider.GetPath(Guid<IAsset>.FromRaw(channelCacheId.Id))} ({channelCacheId.Id})");
                    // Defaults stay in the record when an attribute is missing: zero for numbers
                    // and an empty string for text.
                    var channelNumber = 0;
                    var slotNumber = 0;
                    var slotName = string.Empty;
                    var confMinRate = 0f;
                    var confChgThresh = 0f;
                    var channelTypeName = string.Empty;
                    var transducerName = string.Empty;
                    var storedUnit = string.Empty;
                    var channelId = Guid<IAsset>.FromRaw(channelCacheId.Id);
                    var channelNumberObject = this.Provider.GetAttributeValue(channelId, "Channel Number", this.Provider.GetServerTime());
                    if (channelNumberObject != null)
                    {
                        // A value that cannot convert throws, and the catch below skips this
                        // channel and logs it without stopping the others.
                        channelNumber = Convert.ToInt32(channelNumberObject);
                    }

                    var slotNumberObject = this.Provider.GetAttributeValue(channelId, "Slot Number", this.Provider.GetServerTime());
                    if (slotNumberObject != null)
                    {
                        slotNumber = Convert.ToInt32(slotNumberObject);
                    }
                    
                    var slotNameObject = this.Provider.GetAttributeValue(channelId, "Slot Name", this.Provider.GetServerTime());
                    if (slotNameObject != null)
                    {
                        slotName = Convert.ToString(slotNameObject);
                    }
                    
                    var channelTypeObject = this.Provider.GetAttributeValue(channelId, "Channel Type", this.Provider.GetServerTime());
                    if (channelTypeObject != null)
                    {
                        // A Guid channel type is resolved to its name through the channel type
                        // store; if no type has that id the name stays empty, and any other value
                        // is used as text.
                        if (channelTypeObject is Guid)
                        {
                            var channelType = All.AllStores[Stores.ChannelType].All<ChannelType>(new ChannelType()).FirstOrDefault(ct => ct.Id == (Guid)channelTypeObject);
                            if (channelType != null)
                            {
                                channelTypeName = channelType.Name;
                            }
                        }
                        else
                        {
                            channelTypeName = channelTypeObject.ToString();
                        }
                    }
                    var transducerNameObject = this.Provider.GetAttributeValue(channelId, "Transducer", this.Provider.GetServerTime());
                    if (transducerNameObject != null)
                    {
                        transducerName = transducerNameObject.ToString();
                    }
                    // Only the first child asset is read; a channel with no asset keeps zero rate
                    // and threshold and an empty unit.
                    var asset = this.Provider.GetElements(channelId, NormevexAFElementType.Asset).FirstOrDefault();
                    if (asset != null)
                    {
                        var confMinRateObject = this.Provider.GetAttributeValue(asset.AssetId,
                            "Minimum Collection Rate",
                            this.Provider.GetServerTime());
                        if (confMinRateObject != null)
                        {
                            confMinRate = Convert.ToSingle(confMinRateObject);
                        }

                        var confChgThreshObject = this.Provider.GetAttributeValue(asset.AssetId, "Change Threshold",
                            this.Provider.GetServerTime());
                        if (confChgThreshObject != null)
                        {
                            confChgThresh = Convert.ToSingle(confChgThreshObject);
                        }

                        var uomObject = this.Provider.GetAttributeValue(asset.AssetId, "Scale Factor UOM",
                            this.Provider.GetServerTime());
                        if (uomObject != null)
                        {
                            storedUnit = uomObject.ToString();
                        }
                    }


                    // Each record gets a new random id, so exporting the same channel twice adds
                    // two records.
                    var auditItem = new AuditDynamicChannelConfigItem()
                    {
                        Id = Guid.NewGuid(),
                        Active = true,
                        AssetPath = this.Provider.GetPath(channelId),
                        ChannelName = this.Provider.GetName(channelId),
                        ChannelNumber = channelNumber,
                        ChannelType = channelTypeName,
                        ConfiguredMinimumMinutesForWaveform = confMinRate,
                        ConfiguredPercentChangeThreshold = confChgThresh,
                        SlotNumber = slotNumber,
                        SlotName = slotName,
                        Transducer = transducerName,
                        StoredUnit = storedUnit
                    };

                    auditList.Add(auditItem);
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to export channel config: " + channelCacheId.Id);
                }
            }

            // The store is skipped when every channel failed or there were none.
            if (auditList.Count > 0)
                auditStore.AddMany(auditList);
            return true;
        }

        /// <summary>
        /// Any export type other than Machine, and every single-value request, returns no ids, so
        /// this exporter only handles machine-level range exports.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            var result = new List<CacheId>();

            if (exportType == ExportType.Machine && isRange)
            {
                rootList.Each(root =>
                {
                    var channels = Provider.GetElements(root.AssetId, NormevexAFElementType.Channel);
                    channels.Append(Provider.GetElements(root.AssetId, NormevexAFElementType.Aieon));
                    foreach (var channel in channels)
                    {
                        // Only the element's asset id matters here; the associated id is left
                        // empty.
                        result.Add(new CacheId(channel.AssetId, Guid.Empty));
                    }
                });
                // Removes repeats according to CacheId equality, for cases such as two roots that
                // share the same channels.
                return result.Distinct().ToList();
            }

            return result;
        }
    }
}
