/*
 * Converts between a flat list of NormevexValue items and three record shapes: waveforms, event
 * views and reference records. Waveforms go out through the ToNormevexValues extension. They come
 * back through one pass that treats start, end and phase-trigger markers as boundaries around
 * sample values. Event and reference records travel inside a value's Description, stamped with a
 * time taken from the record. The two static methods translate between EventView and
 * CmsEventRecordView through attributes whose keys one writes and the other reads.
 */
namespace Normevex.Core.DataTranslator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    /// <summary>
    /// Converts between the flat NormevexValue series and waveform, event and reference records, in
    /// both directions.
    /// </summary>
    public class DataTranslationHelper : IDataTranslationHelper
    {
        public IList<NormevexValue> WaveformToNormevexValues(WaveformData waveform)
        {
            return waveform.ToNormevexValues();
        }

        public IList<NormevexValue> WaveformToNormevexValuesRange(IList<WaveformData> waveformDataList)
        {
            // Pre-sizes the list to the summed TimeStamps counts, counting a null TimeStamps as
            // zero.
            var valueList = new List<NormevexValue>(waveformDataList.Sum(wdl => wdl.TimeStamps.IsNotNull() ? wdl.TimeStamps.Count : 0));

            foreach (var waveformData in waveformDataList)
            {
                // Waveforms with null or empty TimeStamps are skipped.
                if (waveformData.TimeStamps.IsNotNull() && waveformData.TimeStamps.Count > 0)
                {
                    valueList.Append(this.WaveformToNormevexValues(waveformData));
                }
            }

            return valueList;
        }

        /// <summary>
        /// Reads the list as waveforms, each opened by a start marker, filled by samples and
        /// optional phase triggers, and closed by an end marker. The first item must be a start
        /// marker, since anything else before it dereferences a null waveformData. Every waveform
        /// gets the same id, data rate and type.
        /// </summary>
        public IList<WaveformData> NormevexValuesToWaveforms(Guid id, float dataRate, bool isSynchronous, IList<NormevexValue> valueList)
        {
            var waveformList = new List<WaveformData>();

            WaveformData waveformData = null;

            // State carried between items: the current start stamp, the tick gap between the last
            // two samples, and the last sample seen. None of them is reset when a new waveform
            // starts.
            long timeStamp = 0;
            long ticksDifference = 0;
            NormevexValue normevexLastValue = null;

            foreach (var normevexValue in valueList)
            {
                if (normevexValue.IsWaveformStart)
                {
                    IList<long> ts = new List<long>();

                    // Stamps are ticks since FastTrendData.BaseTime; a start 2 seconds after
                    // BaseTime gives 20,000,000.
                    timeStamp = (normevexValue.TimeValue - FastTrendData.BaseTime).Ticks;

                    ts.Add(timeStamp);
                    // WaveformType is 2 for synchronous data and 1 otherwise; WaveformSize stays 0
                    // until the end marker sets it.
                    waveformData = new WaveformData
                    {
                        Id = id,
                        TimeStamps = ts,
                        DataRate = dataRate,
                        InterestingNess = 0.0f,
                        Status = normevexValue.Status,
                        WaveformSamples = new List<float>(),
                        WaveformSize = 0,
                        WaveformType = isSynchronous ? 2 : 1
                    };
                }
                else if (normevexValue.IsWaveformEnd)
                {
                    // The end stamp extrapolates one sample gap past the last sample. With samples
                    // at 9.999 s and 10.000 s after BaseTime, the gap is 10,000 ticks and the end
                    // stamp lands at 10.001 s.
                    if (normevexLastValue.IsNotNull())
                    {
                        waveformData.TimeStamps.Add(
                            (normevexLastValue.TimeValue.AddTicks(ticksDifference) - FastTrendData.BaseTime).Ticks);
                    }

                    // A waveform is added only here, so one with a start but no end marker is
                    // dropped.
                    waveformData.WaveformSize = (uint)waveformData.WaveformSamples.Count;
                    waveformList.Add(waveformData);
                }
                else if (normevexValue.IsPhaseTrigger)
                {
                    long phaseTimeStamp = (normevexValue.TimeValue - FastTrendData.BaseTime).Ticks;

                    // A trigger at the exact start time would duplicate the first stamp, so it is
                    // skipped. TimeStamps thus hold the start, any later triggers, then the end.
                    if (timeStamp != phaseTimeStamp)
                    {
                        waveformData.TimeStamps.Add(phaseTimeStamp);
                    }
                }
                else
                {
                    if (normevexLastValue.IsNotNull())
                    {
                        // Because normevexLastValue survives across waveforms, the first sample of
                        // a later waveform measures its gap from the previous waveform's last
                        // sample.
                        ticksDifference = (normevexValue.TimeValue - normevexLastValue.TimeValue).Ticks;
                    }

                    waveformData.WaveformSamples.Add((float)normevexValue.DataValue);
                    normevexLastValue = normevexValue;
                }
            }

            return waveformList;
        }

        /// <summary>
        /// EventView descriptions pass through as they are. CmsEventRecordView descriptions are
        /// converted unless their EventType is UserDefinedState. Any other description is dropped.
        /// </summary>
        public IList<EventView> NormevexValuesToMpsEvents(IList<NormevexValue> valueList)
        {
            var eventList = new List<EventView>();

            foreach (var normevexValue in valueList)
            {
                EventView mpsEvent;
                var cmsEvent = normevexValue.Description as EventView;

                if (cmsEvent != null)
                {
                    eventList.Add(cmsEvent);
                }
                else
                {
                    var mpsEventView = normevexValue.Description as CmsEventRecordView;

                    if (mpsEventView != null && (mpsEventView.EventType != EventType.UserDefinedState))
                    {
                        mpsEvent = GetMpsEventViewFromCmsEventView(mpsEventView);
                        eventList.Add(mpsEvent);
                    }
                }
            }

            return eventList;
        }

        /// <summary>
        /// Keeps CmsEventRecordView and ReferenceData descriptions in input order; EventView and
        /// other descriptions are left out.
        /// </summary>
        public IList<Record> NormevexValuesToReferenceRecord(IList<NormevexValue> valueList)
        {
            var referenceData = new List<Record>();

            foreach (var normevexValue in valueList)
            {
                if (normevexValue.Description is CmsEventRecordView || 
                    normevexValue.Description is ReferenceData)
                {
                    referenceData.Add(normevexValue.Description);
                }
            }

            return referenceData;
        }

        /// <summary>
        /// Builds one value per record, stamped with a time picked by record type:
        /// EventView.TimeStamp, the CursorTime of a CmsEventRecordView's event, or
        /// ReferenceData.TimeRangeStart.
        /// </summary>
        public IList<NormevexValue> RecordToNormevexValuesRange(IList<Record> recList, DateTimeKind timeKind)
        {
            var normevexValueList = new List<NormevexValue>();

            foreach (var rec in recList)
            {
                DateTime time = DateTime.MinValue;
                var eventView = rec as EventView;
                if (eventView != null)
                {
                    time = eventView.TimeStamp;
                }
                else
                {
                    var cmsEventView = rec as CmsEventRecordView;
                    if (cmsEventView != null)
                    {
                        time = cmsEventView.Event.CursorTime;
                    }
                    else
                    {
                        var refData = rec as ReferenceData;
                        if (refData != null)
                        {
                            time = refData.TimeRangeStart;
                        }
                    }
                }
                // Records of any other type, or whose chosen time is DateTime.MinValue, produce no
                // value.
                if (time != DateTime.MinValue)
                {
                    // The record rides in Description, which is where NormevexValuesToMpsEvents
                    // and NormevexValuesToReferenceRecord look for it.
                    normevexValueList.Add(
                        new NormevexValue(time, 0, 2)
                        {
                            Description = rec
                        });
                }
            }

            return normevexValueList.ConvertTime(timeKind);
        }

        /// <summary>
        /// Gets the CMS event view from mps event view.
        /// </summary>
        /// <param name="mpsEventView">The MPS event view.</param>
        /// <param name="propertyMap">The property map.</param>
        /// <param name="provider">The provider.</param>
        /// <returns>The CMS event view.</returns>
        public static CmsEventRecordView GetCmsEventViewFromMpsEventView(EventView mpsEventView, PropertyMap propertyMap, IProvider provider)
        {
            const string rack = "";

            // The CMS event keeps the view's id and stores ChannelType as both Name and
            // Description. GetMpsEventViewFromCmsEventView reads Name back into Channel, so the
            // view's original Channel is not carried through.
            var cms = new CmsEvent
            {
                Id = mpsEventView.Id,
                Name = mpsEventView.ChannelType,
                Description = mpsEventView.ChannelType,
                StartTime = mpsEventView.TimeStamp,
                EndTime = mpsEventView.EndTimeStamp
            };
            
            // One category is created, with the alarm template when EventType equals AlarmEvents
            // and the system template otherwise.
            var categories = new List<Category> { new Category { Id = Guid.NewGuid(), ParentId = cms.Id, Template = mpsEventView.EventType == Core.CommunicationDevice.Resource.AlarmEvents ? "Setpoint.Category.EventFrame.Alarm" : "Setpoint.Category.EventFrame.System" } };
            // The path starts as the view's AssetPath, and a provider lookup of Source can replace
            // it. A measurement named Bearing1 under Pump3 gives Pump3\Bearing1. If the parent is
            // not found, the starting path stays. Any other asset type uses its bare name.
            string assetPath = mpsEventView.AssetPath;
            if (provider.IsNotNull())
            {
                Location asset = provider.GetElement(new Guid<IAsset>(mpsEventView.Source));
                if (asset.IsNotNull())
                {
                    if (asset.AssetType == NormevexAFElementType.Measurement)
                    {
                        Location parentAsset = provider.GetElement(asset.ParentId);
                        if (parentAsset.IsNotNull())
                        {
                            assetPath = parentAsset.Name + "\\" + asset.Name;
                        }
                    }
                    else
                    {
                        assetPath = asset.Name;
                    }
                }
            }

            // All attributes are parented to the id that the AssetId extension returns for the new
            // event.
            Guid<IAsset> assetId = cms.AssetId();

            // These keys are the ones GetMpsEventViewFromCmsEventView looks up. Key EventType
            // holds the view's Event subtype, and EventCategory holds its EventType. Each Name
            // comes from the property map at index 0.
            var assetAttributes = new List<AssetAttribute>
            {
                new AssetAttribute { Id = Guid.NewGuid(), ParentId = assetId, Key = "Asset Path", DataType = DataType.String, StringValue = assetPath, Name = propertyMap.GetMappedPath("Asset Path", 0)},
                new AssetAttribute { Id = Guid.NewGuid(), ParentId = assetId, Key = "EventSeverity", DataType = DataType.Int, IntValue = (int)mpsEventView.Severity, Name = propertyMap.GetMappedPath("EventSeverity", 0) },
                new AssetAttribute { Id = Guid.NewGuid(), ParentId = assetId, Key = "EventDirection", DataType = DataType.Int, IntValue = (int)mpsEventView.EventDirection, Name = propertyMap.GetMappedPath("EventDirection", 0) },
                new AssetAttribute { Id = Guid.NewGuid(), ParentId = assetId, Key = "EventType", DataType = DataType.Int, IntValue = (int)mpsEventView.Event, Name = propertyMap.GetMappedPath("EventType", 0) },
                new AssetAttribute { Id = Guid.NewGuid(), ParentId = assetId, Key = "EventSourceId", DataType = DataType.String, StringValue = mpsEventView.Source.ToString(), Name = propertyMap.GetMappedPath("EventSourceId", 0) },
                new AssetAttribute { Id = Guid.NewGuid(), ParentId = assetId, Key = "Rack", DataType = DataType.String, StringValue = rack, Name = propertyMap.GetMappedPath("Rack", 0) },
                new AssetAttribute { Id = Guid.NewGuid(), ParentId = assetId, Key = "EventCategory", DataType = DataType.Int, IntValue = (int)mpsEventView.EventType, Name = propertyMap.GetMappedPath("EventCategory", 0) }
            };

            return new CmsEventRecordView
            {
                Id = cms.Id,
                Event = cms,
                Categories = categories,
                Attributes = assetAttributes
            };
        }

        /// <summary>
        /// Gets the MPS event view from CMS event view.
        /// </summary>
        /// <param name="mpsEventView">The MPS event view.</param>
        /// <returns>The MPS event view.</returns>
        public static EventView GetMpsEventViewFromCmsEventView(CmsEventRecordView mpsEventView)
        {
            string channelName = mpsEventView.Event.Name;
            string channelType = mpsEventView.Event.Description;
            DateTime startTime = mpsEventView.Event.StartTime;
            DateTime endtime = mpsEventView.Event.EndTime;
            string assetPath = string.Empty;
            EventSeverity severity = EventSeverity.Information;
            Core.CommunicationDevice.Resource eventType = Core.CommunicationDevice.Resource.SystemEvents;
            Direction direction = Direction.NotApplicableDirection;
            EventType subType = Normevex.Core.Domain.EventType.Alert;
            Guid eventSourceId = Guid.Empty;

            // FirstOrDefault takes the first attribute with a matching key and ignores later
            // duplicates. A missing key leaves the default set above, and a null Attributes list
            // throws.
            AssetAttribute eventCategoryAtt =
                mpsEventView.Attributes.FirstOrDefault(att => att.Key == "EventCategory");
            if (eventCategoryAtt.IsNotNull())
            {
                // The integer is cast straight to the enum, so values outside its defined members
                // pass through unchecked.
                eventType = (Core.CommunicationDevice.Resource)eventCategoryAtt.IntValue;
            }

            AssetAttribute eventSeverity =
                mpsEventView.Attributes.FirstOrDefault(att => att.Key == "EventSeverity");
            if (eventSeverity.IsNotNull())
            {
                severity = (EventSeverity)eventSeverity.IntValue;
            }

            AssetAttribute assetPathAttribute = mpsEventView.Attributes.FirstOrDefault(att => att.Key == "Asset Path");
            if (assetPathAttribute.IsNotNull())
            {
                assetPath = assetPathAttribute.StringValue;
            }

            AssetAttribute eventDirection = mpsEventView.Attributes.FirstOrDefault(att => att.Key == "EventDirection");
            if (eventDirection.IsNotNull())
            {
                direction = (Direction)eventDirection.IntValue;
            }

            AssetAttribute eventSubType = mpsEventView.Attributes.FirstOrDefault(att => att.Key == "EventType");
            if (eventSubType.IsNotNull())
            {
                subType = (EventType)eventSubType.IntValue;
            }

            AssetAttribute eventSourceAttribute = mpsEventView.Attributes.FirstOrDefault(att => att.Key == "EventSourceId");
            if (eventSourceAttribute.IsNotNull())
            {
                // Unlike the other lookups, this one throws if the stored string is null or not in
                // a valid Guid format.
                eventSourceId = new Guid(eventSourceAttribute.StringValue);
            }

            // Channel comes from the event's Name and ChannelType from its Description, matching
            // how GetCmsEventViewFromMpsEventView filled them.
            return new EventView
            {
                Id = mpsEventView.Id,
                AssetPath = assetPath,
                Channel = channelName,
                ChannelType = channelType,
                EndTimeStamp = endtime,
                EventDirection = direction,
                Event = subType,
                EventType = eventType,
                Severity = severity,
                Source = eventSourceId,
                TimeStamp = startTime
            };
        }
    }
}
