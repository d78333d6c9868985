/*
 * Supplies waveform data from PI and AF to the display layer. It resolves elements to AF
 * attributes, finds waveform timestamps from an interestingness attribute, and reads waveform
 * samples, their statuses and associated measurement values from PI. Subscriptions are sorted by
 * GetWaveformSubscriptionInfo, stored in subscriberList under SubscribersLock, and registered with
 * PI through afBase.PIWrapper using one shared callback. When PI reports waveform start or end
 * marker values, UpdateWaveformPiEvents derives a common event time and range across each
 * subscriber's waveform points and calls SubscriberData on a background task. GetData and
 * GetDataCount reuse the same sorting with a one-off subscription object that is never registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core.Service;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;

namespace Normevex.CoreDisplay.DataSources
{
    /// <summary>
    /// Overrides the waveform hooks of WaveformDataSourceBase with AF and PI queries; PI reads go
    /// through afBase.PIWrapper and element lookups through provider.
    /// </summary>
    public class AFWaveformDataSource : WaveformDataSourceBase
    {
        #region Private Properties

        /// <summary>
        /// Resolves asset ids to AF elements and unit names to units of measure; it is also the
        /// provider behind the temporary time service built for PI events.
        /// </summary>
        private readonly IAFProvider provider;
        /// <summary>
        /// Shared AF helper that supplies the PI wrapper, property map, filter expressions,
        /// attribute choice, status attributes and rack lookup.
        /// </summary>
        private readonly AFBaseDataSource afBase;

        /// <summary>
        /// One delegate handed to PIWrapper.SubscribeWaveformPiUpdate for every subscriber, so all
        /// PI waveform events arrive in UpdateWaveformPiEvents, which then processes them per
        /// subscriber.
        /// </summary>
        private readonly Action<IList<AFDataPipeEvent>, AFTime> waveformPiCallback;

        /// <summary>
        /// Registered subscribers paired with their callback; read and changed only under
        /// SubscribersLock. SubscribeForData merges into an existing entry with the same Id rather
        /// than adding a second one.
        /// </summary>
        private readonly IList<Tuple<AFSubscriptionInfo, Action<IList<AFDataPipeEvent>, AFTime>>> subscriberList;

        /// <summary>
        /// Time services collected across subscriptions, one per TimeSourceId; entries are added in
        /// SubscribeForData and never removed in this class. UpdateWaveformPiEvents selects those
        /// other than the TimeStamp source.
        /// </summary>
        private readonly IList<ITimeService> subscriptionTimeSources = new List<ITimeService>();

        /// <summary>
        ///     Can not subscribe with trigger off and count, defaulting to max Int32 instead
        /// </summary>
        private const int MaxSamplesOnPiSubscriptionUpdate = Int32.MaxValue;

        /// <summary>
        ///     Offset (1 ms) added after the preceding interestingness timestamp when querying the following waveforms,
        ///     so that the preceding event is not picked up again.
        /// </summary>
        private const long MinTimeBetweenWaveformsInTicks = TimeSpan.TicksPerMillisecond;

        #endregion Private Properties


        /// <summary>
        /// Passes null as the base's third argument and also assigns rangeService to
        /// CollectionRangeService. The PI callback and subscriber list are created here so they
        /// exist before any subscription.
        /// </summary>
        public AFWaveformDataSource(IAFProvider assetProvider, ICollectionRangeService rangeService, AFBaseDataSource afBase, IEventDataService eventDataService, string name = "")
        // ReSharper disable once RedundantArgumentDefaultValue
            : base(assetProvider, rangeService, null, eventDataService, name)
        {
            // Caching the method group once gives a single delegate instance for every PI
            // subscribe call.
            waveformPiCallback = UpdateWaveformPiEvents;
            subscriberList = new List<Tuple<AFSubscriptionInfo, Action<IList<AFDataPipeEvent>, AFTime>>>();
            CollectionRangeService = rangeService;
            this.afBase = afBase;
            provider = assetProvider;
        }

        #region TimeRange/Waveform Subscription Helper Methods

        /// <summary>
        /// Callback to handle the datapipe event
        /// </summary>
        /// <param name="waveformPiEvents"></param>
        /// <param name="timestamp"></param>
        private void UpdateWaveformPiEvents(IList<AFDataPipeEvent> waveformPiEvents, AFTime timestamp)
        {
            List<Tuple<AFSubscriptionInfo, Action<IList<AFDataPipeEvent>, AFTime>>> subscribersCopy;
            // Snapshot taken under the lock so events are processed without holding it while other
            // threads subscribe or unsubscribe; entries added or removed after the copy take
            // effect from the next event.
            lock (SubscribersLock)
            {
                subscribersCopy = new List<Tuple<AFSubscriptionInfo, Action<IList<AFDataPipeEvent>, AFTime>>>(subscriberList);
            }

            foreach (var subscriber in subscribersCopy)
            {
                AFSubscriptionInfo afSubscriber = subscriber.Item1;
                // ToList fixes the attribute order, so each entry added to
                // waveformConstantsInEvent lines up with one waveform point.
                var waveforms = afSubscriber.WaveformPoints.ToList();
                // Filled only when an exception is caught below; a successful pass hands its data
                // off through SubscriberData instead.
                IList<TimeSeriesData> values = new List<TimeSeriesData>();
                try
                {
                    // These stay at DateTime.MinValue unless a common event time is found below.
                    var eventTimestamp = DateTime.MinValue;
                    var timeRange = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);
                    bool suppressUpdate = false;
                    var hasWaveformInfo = false;
                    IList<IList<AFValue>> waveformConstantsInEvent = new List<IList<AFValue>>();

                    foreach (var aw in waveforms)
                    {
                        var afAttribute = aw.Value;
                        // A waveform point mapped to a null attribute is skipped. That leaves
                        // waveformConstantsInEvent shorter than waveforms, which blocks the time
                        // calculation below.
                        if (afAttribute == null) 
                            continue;

                        // Keeps only Add or Update events on this attribute's PI point whose value
                        // is numeric and is a waveform start or end marker. Other events in the
                        // batch, including plain samples, are ignored here.
                        var awPiEvents = waveformPiEvents.Where(pe => (pe.Action == AFDataPipeAction.Update || pe.Action == AFDataPipeAction.Add) &&
                                pe.Value.PIPoint == afAttribute.PIPoint &&
                                pe.Value.TryToDouble(out var number) &&
                                (AFDataConverter.IsWaveformStartConstant(number) || AFDataConverter.IsWaveformEndConstant(number)))
                            .ToList().ConvertAll(pipeEvent => pipeEvent.Value);

                        // awPiEvents comes from ConvertAll on a list, so it is never null; the Any
                        // check decides whether this point took part in the event.
                        if (awPiEvents != null && awPiEvents.Any())
                        {
                            hasWaveformInfo = true;
                            waveformConstantsInEvent.Add(awPiEvents);
                        }
                        else
                        {
                            // A point with no marker in this batch contributes its current value.
                            // Every non-null point therefore adds exactly one list, which lets the
                            // count check below compare against waveforms.Count.
                            waveformConstantsInEvent.Add(new List<AFValue>() { afAttribute.GetValue() });
                        }
                    }

                    var eventTimeServices = new List<ITimeService>();
                    // Carries over the subscription time services except the TimeStamp one, whose
                    // role is taken by the temporary service built next.
                    eventTimeServices.Append(subscriptionTimeSources.Where(ts => ts.TimeSourceId != TimeSources.TimeStamp));

                    // Temporary TimeStamp service. It is set to Historical mode at the event time
                    // only when a common time is found; otherwise it is added unchanged.
                    ITimeService eventTimeService = new TimeAndModeService(TimeSources.TimeStamp, this.provider, this.ProviderEvents, null, null, null, "TempTimeService", null);
                    // Requires at least one marker and one list per waveform point. For example,
                    // two points where one has an end marker and one has none give two lists, so
                    // the calculation runs. If a third point had a null attribute, waveforms.Count
                    // would be 3 with only two lists, and nothing would be sent.
                    if (hasWaveformInfo && waveformConstantsInEvent.Count > 0 && waveformConstantsInEvent.Count == waveforms.Count)
                    {
                        var valueTimes = GetCommonEventTimestamps(waveformConstantsInEvent);
                        // Item1 is true only when GetCommonEventTimestamps found a timestamp, and
                        // it gates the send below.
                        suppressUpdate = valueTimes.Item1;
                        eventTimeService.SetTimeAndMode(valueTimes.Item2, valueTimes.Item3, TimeSeriesMode.Historical);
                        eventTimestamp = valueTimes.Item2;
                        timeRange = valueTimes.Item3;
                    }

                    eventTimeServices.Add(eventTimeService);

                    // The send runs on a background task, so the PI callback thread returns
                    // without waiting for the data queries. The task is not awaited, and the catch
                    // blocks below do not see exceptions raised inside it.
                    if (suppressUpdate)
                    {
                        Log.AtWarning($"AFWaveformDataSource::Getting data for subscription: {afSubscriber.Id} at timestamp: {eventTimestamp} ({eventTimestamp.Millisecond}) and range: {timeRange.Start} ({timeRange.Start.Millisecond}) to {timeRange.End} ({timeRange.End.Millisecond})");

                        Task.Factory.StartNew(() =>
                        {
                            // The value list holds a single value at the event time converted to
                            // UTC, with value 0 and status 2u. The final false matches the call
                            // SubscribeForData makes for new subscribers.
                            SubscriberData(eventTimeServices, afSubscriber, new List<NormevexValue>
                            {
                                new NormevexValue(eventTimestamp.ToUniversalTime(), 0, 2u)
                            }, false);
                        });
                    }
                    else
                    {
                        Log.AtWarning("AFWaveformDataSource::Did not get data for subscription: " + afSubscriber.Id);
                    }


                }
                // PI Connection from within current thread
                catch (PIConnectionException ex)
                {
                    // A lost PI connection becomes one error entry per element. Each entry has a
                    // zero-length range at the PI callback timestamp and text built from
                    // PiConnectionError with the server name and status code.
                    var msg = string.Format(StringTable.Get("PiConnectionError"), ex.Server.Name, ex.StatusCode);
                    foreach (CacheId el in subscriber.Item1.Elements)
                    {
                        values.Add(new TimeSeriesData(el, new Range<DateTime>((DateTime)timestamp, (DateTime)timestamp), (DateTime)timestamp) { Error = msg });
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is reported the same way, using the ExceptionOccurredError
                    // text and the exception message.
                    var msg = string.Format(StringTable.Get("ExceptionOccurredError"), ex.Message);
                    foreach (CacheId el in subscriber.Item1.Elements)
                    {
                        values.Add(new TimeSeriesData(el, new Range<DateTime>((DateTime)timestamp, (DateTime)timestamp), (DateTime)timestamp) { Error = msg });
                    }
                }

                // invoke callback
                if (values.Count > 0)
                {
                    // Error entries go out through EnqueueCallback. afSubscriber is assigned
                    // before the try, so it is valid here even after a failure.
                    EnqueueCallback(afSubscriber, values);
                }
            }
        }


        /// <summary>
        /// Returns (found, eventTime, range) in local time from per-point lists of AFValues, taking
        /// First and Last as each list's earliest and latest. With one list, the range runs from
        /// its first to its last value and the event time is the last. With several lists, start is
        /// the earliest first timestamp and end is the earliest last timestamp over the non-empty
        /// lists. For example, [10:00:01, 10:00:05] and [10:00:02, 10:00:04] give (true, 10:00:04,
        /// 10:00:01–10:00:04).
        /// </summary>
        private static Tuple<bool, DateTime, Range<DateTime>> GetCommonEventTimestamps(IList<IList<AFValue>> waveformConstantsInEvent)
        {
            // This default applies to an empty outer list, a single empty list, or several lists
            // that are all empty: not found, with a MinValue time and range.
            var timeData = new Tuple<bool, DateTime, Range<DateTime>>(false, DateTime.MinValue, Range<DateTime>.Create(DateTime.MinValue, DateTime.MinValue));
            if (waveformConstantsInEvent.Count == 1 && waveformConstantsInEvent[0].Count > 0)
            {
                timeData = new Tuple<bool, DateTime, Range<DateTime>>(true, waveformConstantsInEvent[0].Last().Timestamp.ToLocalTime(), Range<DateTime>.Create(waveformConstantsInEvent[0].First().Timestamp.ToLocalTime(), waveformConstantsInEvent[0].Last().Timestamp.ToLocalTime()));
            }
            else if (waveformConstantsInEvent.Count > 1)
            {
                // Both start at MaxValue, so the first non-empty list always replaces them. If
                // start is still MaxValue afterwards, every list was empty.
                var start = DateTime.MaxValue;
                var end = DateTime.MaxValue;
                foreach (var wavEvent in waveformConstantsInEvent)
                {
                    if (wavEvent.Count > 0)
                    {
                        var eventStart = wavEvent.First().Timestamp.ToLocalTime();
                        var eventEnd = wavEvent.Last().Timestamp.ToLocalTime();
                        if (eventStart < start)
                        {
                            start = eventStart;
                        }
                        // end takes the minimum of the last timestamps, so the range ends where
                        // the earliest-ending waveform ends.
                        if (eventEnd < end)
                        {
                            end = eventEnd;
                        }
                    }
                }

                if (start != DateTime.MaxValue)
                {
                    timeData = new Tuple<bool, DateTime, Range<DateTime>>(true, end, Range<DateTime>.Create(start, end));
                }

            }
            return timeData;
        }

        /// <summary>
        /// Takes interestingness values from GetInterestingnessTimestampsByCount and turns each
        /// into a local-time NormevexValue with status 2u. A conversion failure is logged, and the
        /// values converted before it are still returned.
        /// </summary>
        protected override IList<NormevexValue> GetWaveformTimestampsByCount(CacheId id, DateTime queryTimestamp, int count, CancellationTokenSource cancelToken)
        {
            IList<NormevexValue> result = new List<NormevexValue>();
            IList<AFValue> ivals = GetInterestingnessTimestampsByCount(id, queryTimestamp, count);
            try
            {
                ivals.Each(ival => result.Add(new NormevexValue(ival.Timestamp.ToLocalTime(), ival.ToDouble(), 2u)));
            }
            catch (Exception ex)
            {
                ex.Log(@"AFWaveformDataSource::Failed to convert data.");
            }
            return result;
        }

        /// <summary>
        /// Sorts the subscriber's elements into three groups, resolving each to an AF attribute:
        /// waveform points on measurement-point elements, associated single-value points on other
        /// elements, and elements without waveform data. The time changes from all sources are
        /// OR-ed to decide which non-primary relationships are included, and all forces them in.
        /// The result is a new AFSubscriptionInfo that keeps the subscriber's Id, callback, type,
        /// counts, removed points and cancel token.
        /// </summary>
        protected override DataSourceSubscriptionInfo GetWaveformSubscriptionInfo(DataSourceSubscriptionInfo subscriber, bool all,
            IList<Tuple<ITimeService, TimeChanges>> timeSources)
        {
            var measurementPoints = new Dictionary<CacheId, AFAttribute>();
            var waveformPoints = new Dictionary<CacheId, AFAttribute>();
            var otherElements = new List<CacheId>();
            var elements = new List<CacheId>();
            var associatedElements = new List<CacheId>();
            int timeChangeFlags = 0;
             // For example, one source reporting TimestampHasChanged and another reporting
             // TimeRangeHasChanged leave both bits set in timeChangeFlags.
             timeSources.Each(ts => timeChangeFlags |= (int)ts.Item2);
            List<CacheId> cacheIds = subscriber.Elements.ToList();

            // True only when some element is a many-waveform reference and the TimeStamp source's
            // change equals TimestampHasChanged exactly; a combined flag value does not match.
            // When true, relationship-order 1 elements are left out.
            bool tsHasChanged = cacheIds.Any(x => DataReference.IsManyWaveformReference(x.RelationshipTypeId)) && timeSources.Any(x => x.Item1.TimeSourceId == TimeSources.TimeStamp) && timeSources.First(x => x.Item1.TimeSourceId == TimeSources.TimeStamp).Item2== TimeChanges.TimestampHasChanged;

            foreach (var id in cacheIds)
            {
                Guid<IAsset> elementId = Guid<IAsset>.FromRaw(id.Id);
                var afInfo = provider.GetAFElement(elementId);
                UOM unit = (UOM)provider.GetUnitOfMeasurement(id.UnitName, id.UnitName);
                // Copy of the id carrying the resolved unit. This copy, not the original, becomes
                // the key in the dictionaries and element lists.
                var unitId = new CacheId(id) { Unit = unit };

                // Static data source references, and ids whose element cannot be found, go to
                // otherElements.
                bool hasWaveformData = !DataReference.IsStaticDataSource(unitId.RelationshipTypeId);

                var isSingleValueReference = DataReference.IsSingleValueReference(unitId.RelationshipTypeId);

                if (hasWaveformData && afInfo != null)
                {
                    // The attribute chosen here for the id's Attribute name is the one later PI
                    // queries use for this element.
                    AFAttribute attribute = afBase.GetAttributeToUse(afInfo, unitId.Attribute, provider);

                    if (provider.IsTypeOf(afInfo, NormevexAFElementType.MeasurementPoint))
                    {
                        // Only take the first related element for machine states
                        if (unitId.RelationshipOrder == 1)
                        {
                            // Order 1 has no duplicate check, so each such id must appear at most
                            // once in the element list; Dictionary.Add throws on a repeat.
                            if (!tsHasChanged)
                            {
                                waveformPoints.Add(unitId, attribute);
                                elements.Add(unitId);
                            }
                        }
                        else
                        {
                            // Other orders are taken when all is true, when the range changed for
                            // a multi-value reference, or when the timestamp changed for a
                            // single-value reference. In every case the id must not already be a
                            // waveform point. For example, with all false and only
                            // TimestampHasChanged set, a single-value reference is kept and a
                            // multi-value one is not.
                            if(        (all || (timeChangeFlags.HasFlag(TimeChanges.TimeRangeHasChanged) && !isSingleValueReference ||
                                          timeChangeFlags.HasFlag(TimeChanges.TimestampHasChanged) & isSingleValueReference)) && !waveformPoints.TryGetValue(unitId, out _))
                            {
                                waveformPoints.Add(unitId, attribute);
                                elements.Add(unitId);
                            }

                        }
                    }
                    else
                    {
                        // On elements that are not measurement points, only single-value
                        // references are kept. They become associated points that GetWaveformInfo
                        // returns with each waveform.
                        if (isSingleValueReference && !measurementPoints.TryGetValue(unitId, out _))
                        {
                            measurementPoints.Add(unitId, attribute);
                            associatedElements.Add(unitId);
                        }
                    }
                }
                else
                {
                    // skip this element since it does not have data
                    otherElements.Add(id);
                }
            }

            // The lists and dictionaries built here replace the subscriber's own Elements, so
            // callers must use the returned object; the original element list is only read.
            return new AFSubscriptionInfo(subscriber.Id, subscriber.Callback, subscriber.Type, subscriber.SampleCount, subscriber.MaxCount)
            {
                Elements = elements,
                AssociatedElements = associatedElements,
                OtherElements = otherElements,
                WaveformPoints = waveformPoints,
                MeasurementPoints = measurementPoints,
                RemovedPoints = subscriber.RemovedPoints,
                CancelToken = subscriber.CancelToken
            };
        }

        /// <summary>
        /// Builds the lookup used for one waveform: every associated element that has a measurement
        /// attribute, then the waveform's own attribute, all keyed by CacheId. The subscriber must
        /// be an AFSubscriptionInfo whose WaveformPoints contains waveformId, or the indexer
        /// throws. Add also throws if waveformId is among the associated elements.
        /// </summary>
        protected override IDictionary<CacheId, object> GetWaveformInfo(CacheId waveformId, DataSourceSubscriptionInfo subscriber)
        {
            IDictionary<CacheId, object> waveformInformation = new Dictionary<CacheId, object>();
            AFAttribute afPoint = ((AFSubscriptionInfo)subscriber).WaveformPoints[waveformId];

            // We still need to add the entire set of attributes for the AF Element to support the associated measurement point mapping
            subscriber.AssociatedElements.Each(av =>
            {
                if (((AFSubscriptionInfo)subscriber).MeasurementPoints.TryGetValue(av, out AFAttribute assocPoint))
                {
                    waveformInformation.Add(av, assocPoint);
                }
            });

            waveformInformation.Add(waveformId, afPoint);

            return waveformInformation;
        }

        /// <summary>
        /// Rack lookup is handled entirely by the shared AF helper.
        /// </summary>
        protected override Guid<IAsset> GetRackId(in Guid<IAsset> elementId)
        {
            return afBase.GetRackId(elementId);
        }

        #endregion TimeRange/Waveform Subscription Helper Methods

        #region Waveform Timestamp/PI Sample Querying

        /// <summary>
        /// Reads the recorded interestingness values inside each given range, using the attribute
        /// mapped to Interestingness and the element's filter expression. Ranges are queried one at
        /// a time; a failing range is logged and the others still run. An unknown element gives an
        /// empty list.
        /// </summary>
        private IList<AFValue> GetInterestingnessTimestamps(CacheId waveformId, IList<Range<DateTime>> validTimeRanges)
        {
            IList<AFValue> ivals = new List<AFValue>();
            var inessProperty = afBase.PropertyMap.GetMappedPath("Interestingness");
            Guid<IAsset> id = Guid<IAsset>.FromRaw(waveformId.Id);
            AFElement afElement = provider.GetAFElement(id);
            if (afElement != null)
            {
                AFAttribute inessPoint = afElement.Attributes[inessProperty];
                // The filter is built once per element and attribute name, so the same filter
                // applies to every range.
                string filterExpr = afBase.GetFilterExpression(id, inessPoint.Name);
                foreach (Range<DateTime> range in validTimeRanges)
                {
                    try
                    {
                        // retrieve all interestingness within this timerange to be treated as singles
                        var timeRange = new AFTimeRange(new AFTime(range.Start.ToUniversalTime()),
                                                        new AFTime(range.End.ToUniversalTime()));
                        // Inside boundaries return only recorded values within the range, with no
                        // interpolated values at its ends.
                        ivals.Append(afBase.PIWrapper.RecordedValues(inessPoint, timeRange, AFBoundaryType.Inside, null, filterExpr));
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to GetInterestingnessTimestamps (PiWrapper.RecordedValues)");
                    }
                }
            }
            return ivals;
        }


        /// <summary>
        /// Finds the nearest interestingness event with a backward query of one value from
        /// queryTimestamp. It then queries up to count further events forward, starting 1 ms after
        /// that event. With no earlier event the result is empty, even when later events exist. A
        /// failure is logged, naming the mapped property when it is set.
        /// </summary>
        private IList<AFValue> GetInterestingnessTimestampsByCount(CacheId waveformId, DateTime queryTimestamp, int count)
        {
            IList<AFValue> ivals = new List<AFValue>();
            var inessProperty = afBase.PropertyMap.GetMappedPath("Interestingness");
            Guid<IAsset> id = Guid<IAsset>.FromRaw(waveformId.Id);
            AFElement afInfo = provider.GetAFElement(id);
            if (afInfo != null)
            {
                try
                {
                    AFAttribute inessPoint = afInfo.Attributes[inessProperty];
                    string filterExpr = afBase.GetFilterExpression(id, inessPoint.Name);
                    // get interestingness closest to this timestamp.
                    AFValue iValPreQuery = afBase.PIWrapper.RecordedValuesByCount(inessPoint, new AFTime(queryTimestamp), 1, false, AFBoundaryType.Inside, null, filterExpr).FirstOrDefault();
                    if (iValPreQuery != null)
                    {
                        ivals.Add(iValPreQuery);
                        // start 1 ms after the preceding interestingness event
                        ivals.Append(afBase.PIWrapper.RecordedValuesByCount(inessPoint, new AFTime(iValPreQuery.Timestamp.Ticks() + MinTimeBetweenWaveformsInTicks), count, true, AFBoundaryType.Inside, null, filterExpr));
                    }
                }
                catch (Exception ex)
                {
                    if (inessProperty.IsNotNullOrEmpty())
                    {
                        ex.Log($"Failed to GetInterestingnessTimestampsByCount for inessProperty: {inessProperty}");
                    }
                    else
                    {
                        ex.Log("Failed to GetInterestingnessTimestampsByCount");
                    }
                }
            }
            return ivals;
        }

        #endregion Waveform Timestamp/PI Sample Querying

        #region Subscribe and Unsubscribe Helper Methods

        /// <summary>
        /// Subscribes for pi updates for any new pi points
        /// </summary>
        /// <param name="subscriptionInfo">Information about elements that the subscription is for</param>
        public override void SubscribeForData(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources)
        {
            // all is true, so relationships other than order 1 are included whatever time changes
            // are reported.
            DataSourceSubscriptionInfo subscribers = GetWaveformSubscriptionInfo(subscriptionInfo, true, timeSources);

            // A subscription that IsOkToSubscribe rejects, or one with no waveform elements, is
            // handled as a removal of the caller's elements.
            if (!IsOkToSubscribe(subscribers) || !subscribers.Elements.Any())
            {
                UnsubscribeForData(subscriptionInfo);
                return;
            }
            // A fresh token replaces the one copied from the caller's info.
            subscribers.CancelToken = new CancellationTokenSource();

            // Collects only the PI attributes new to this call. For an existing subscriber this
            // list is empty when every requested element is already present.
            var dataPoints = new List<AFAttribute>();

            lock (SubscribersLock)
            {
                // Lookup, merge and registration run under SubscribersLock, the same lock
                // UpdateWaveformPiEvents takes for its snapshot.
                var subscriberAlreadyExists =
                    subscriberList.FirstOrDefault(s => s.Item1.Id == subscribers.Id);

                if (subscriberAlreadyExists != null)
                {
                    // Concatenate to the data points, those that don't already exist
                    foreach (CacheId el in subscribers.Elements.Where(el => subscriberAlreadyExists.Item1.Elements.All(exel => exel != el)))
                    {
                        // Only relationship order 0 elements carry a PI point of their own to
                        // subscribe; other orders are tracked as elements only.
                        if (el.RelationshipOrder == 0)
                        {
                            dataPoints.Add(((AFSubscriptionInfo)subscribers).WaveformPoints[el]);
                        }
                        // New elements are added in place to the stored subscription object; the
                        // info built for this call is not registered.
                        subscriberAlreadyExists.Item1.Elements.Add(el);
                    }
                    foreach (CacheId assEl in subscribers.AssociatedElements.Where(assEl => subscriberAlreadyExists.Item1.AssociatedElements.All(exAssel => exAssel != assEl)))
                    {
                        subscriberAlreadyExists.Item1.AssociatedElements.Add(assEl);
                    }
                }
                // New subscriber: send the initial data for the given time services
                else
                {
                    // For a new subscriber, initial data is produced synchronously with an empty
                    // value list while the lock is held, before the entry is added.
                    SubscriberData(timeSources.ToList().ConvertAll(ts => ts.Item1), subscribers, new List<NormevexValue>(),
                        false);

                    // Keep track of elements
                    ((AFSubscriptionInfo)subscribers).WaveformPoints.Each(m =>
                    {
                        if (m.Key.RelationshipOrder == 0)
                        {
                            dataPoints.Add(m.Value);
                        }
                    });
                    // The stored method group is what UnsubscribeForData later passes back to
                    // PIWrapper.
                    subscriberList.Add(
                        new Tuple<AFSubscriptionInfo, Action<IList<AFDataPipeEvent>, AFTime>>(
                            (AFSubscriptionInfo)subscribers, UpdateWaveformPiEvents));
                }
                try
                {
                    // always call for PI subscription - whether for update or new
                    afBase.PIWrapper.SubscribeWaveformPiUpdate(waveformPiCallback, dataPoints,
                    MaxSamplesOnPiSubscriptionUpdate);
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to SubscribeForData (PiWrapper.SubscribeWaveformPiUpdate)");
                }

                // A time service is added once per TimeSourceId; a later service with an id
                // already present is ignored, and the first instance is kept.
                timeSources.Each(ts =>
                {
                    if(subscriptionTimeSources.All(sts=>sts.TimeSourceId != ts.Item1.TimeSourceId))
                        subscriptionTimeSources.Add(ts.Item1);
                });
            }
        }

        /// <summary>
        /// Unsubscribes for pi updates for any existing pi points
        /// </summary>
        /// <param name="subscriptionInfo">The elements that the subscription is for</param>
        public override void UnsubscribeForData(DataSourceSubscriptionInfo subscriptionInfo)
        {
            Tuple<AFSubscriptionInfo, Action<IList<AFDataPipeEvent>, AFTime>> existingSubscriber;
            lock (SubscribersLock)
            {
                // The lookup holds the lock only briefly; an unknown Id returns without touching
                // PI.
                existingSubscriber = subscriberList.FirstOrDefault(s => s.Item1.Id == subscriptionInfo.Id);
            }

            if (existingSubscriber == null)
            {
                return;
            }
            List<AFAttribute> dataPoints = new List<AFAttribute>();

            // Only elements present in both the request and the stored entry are removed. ToList
            // materialises the match before removal changes the stored list.
            foreach (CacheId el in subscriptionInfo.Elements.Where(el => existingSubscriber.Item1.Elements.Any(exel => exel == el)).ToList())
            {
                lock (SubscribersLock)
                {
                    // Order 0 elements hand back their PI attribute for the PI unsubscribe,
                    // mirroring SubscribeForData; the element must be in WaveformPoints or the
                    // indexer throws.
                    if (el.RelationshipOrder == 0)
                    {
                        dataPoints.Add(existingSubscriber.Item1.WaveformPoints[el]);
                    }
                    existingSubscriber.Item1.Elements.Remove(el);
                }
            }

            foreach (CacheId assEl in subscriptionInfo.AssociatedElements.Where(el => existingSubscriber.Item1.AssociatedElements.Any(exEl => exEl == el)).ToList())
            {
                lock (SubscribersLock)
                {
                    existingSubscriber.Item1.AssociatedElements.Remove(assEl);
                }
            }

            try
            {
                // Unsubscribes with the callback stored at registration. dataPoints is empty when
                // only elements of other orders were removed.
                afBase.PIWrapper.UnsubscribeWaveformPiUpdate(existingSubscriber.Item2, dataPoints);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to UnsubscribeForData (PiWrapper.UnsubscribeWaveformPiUpdate)");
            }

            // The entry is dropped only once no elements remain; associated elements alone do not
            // keep it.
            if (existingSubscriber.Item1.Elements.Count == 0)
            {
                lock (SubscribersLock)
                {
                    subscriberList.Remove(existingSubscriber);
                }
            }
        }
        #endregion Subscribe and Unsubscribe Helper Methods

        #region Retrieval methods

        /// <summary>
        ///     Returns how many PI Values are between the current time range for a particular element
        /// </summary>
        /// <param name="id">The particular element's cache id</param>
        /// <param name="timeSource">The particular ITimeService</param>
        /// <param name="cancelToken">
        ///     Optional cancellation token that is passed in when the caller wants to have the ability to
        ///     cancel a long running request
        /// </param>
        /// <returns>Count of how many events are between the time range of the element</returns>
        public override int GetDataCount(CacheId id, ITimeService timeSource, CancellationTokenSource cancelToken)
        {
            // The result is zero for a null time source, an unknown element, a missing
            // Interestingness attribute, or a failed summary call.
            int dataCount = 0;

            if (timeSource == null)
            {
                return dataCount;
            }

            Guid<IAsset> elementId = Guid<IAsset>.FromRaw(id.Id);
            AFElement element = provider.GetAFElement(elementId);

            if (element == null)
            {
                return dataCount;
            }

            // Unlike the interestingness queries, this looks the attribute up with
            // GetAttributeToUse and the literal name instead of the property map.
            AFAttribute attribute = afBase.GetAttributeToUse(element, "Interestingness", provider);

            if (attribute == null)
            {
                return dataCount;
            }

            string filterExpression = afBase.GetFilterExpression(elementId, attribute.Name);

            // Only the range part of the time source's answer is used; the timestamp and mode are
            // ignored.
            Tuple<DateTime, Range<DateTime>, TimeSeriesMode> times = timeSource.GetTime(id);
            var timeRange = new AFTimeRange(new AFTime(times.Item2.Start.ToUniversalTime()),
                                            new AFTime(times.Item2.End.ToUniversalTime()));
            // A span equal to the whole range asks for a single count interval; any extra
            // intervals returned are still summed below.
            var span = new AFTimeSpan(timeRange.Span);
            try
            {
                // Requests an event-weighted Count summary sampled from ExpressionRecordedValues,
                // so the filter expression decides which interestingness events are counted.
                IDictionary<AFSummaryTypes, AFValues> results = afBase.PIWrapper.FilteredSummaries(attribute, timeRange, span,
                filterExpression, AFSummaryTypes.Count, AFCalculationBasis.EventWeighted, AFSampleType.ExpressionRecordedValues,
                default(AFTimeSpan), AFTimestampCalculation.Auto);

                if (results != null && results.TryGetValue(AFSummaryTypes.Count, out var values))
                {
                    foreach (var value in values)
                    {
                        // Convert.ToInt32 rounds a fractional count and throws on a value it
                        // cannot convert. The catch logs that failure, and the sum reached so far
                        // is returned.
                        dataCount += Convert.ToInt32(value.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to GetDataCount (PiWrapper.FilteredSummaries)");
            }
            return dataCount;
        }

        /// <summary>
        /// Runs a one-off query that treats every time source as having changed both timestamp and
        /// range. The ids are sorted under a new random Id as a Query subscription, with maxSamples
        /// used for both counts. The iterator yields one list when some waveform element remains
        /// and nothing otherwise, and does no work until enumerated.
        /// </summary>
        public override IEnumerable<IList<TimeSeriesData>> GetData(
            IList<CacheId> idList, IList<ITimeService> timeSourceList, DataRetrievalAlgorithm algorithm,
            int maxSamples, CancellationTokenSource cancelToken)
        {
            IList<Tuple<ITimeService, TimeChanges>> timeSources = new List<Tuple<ITimeService, TimeChanges>>();
            timeSourceList.Each(ts => timeSources.Add(new Tuple<ITimeService, TimeChanges>(ts, TimeChanges.TimestampHasChanged | TimeChanges.TimeRangeHasChanged)));
            var subscribers = (AFSubscriptionInfo)GetWaveformSubscriptionInfo(new DataSourceSubscriptionInfo(Guid.NewGuid(), null, TimeSeriesType.Query, maxSamples, maxSamples) { Elements = idList, CancelToken = cancelToken }, true, timeSources);
            if (subscribers.Elements.Count > 0)
            {
                // Time-service values are used for every algorithm except NonApplicable.
                var useTimeServiceValues = (algorithm != DataRetrievalAlgorithm.NonApplicable);

                //Pull all the matched waveform information based on the time criteria.
                yield return SubscriberData(timeSourceList, subscribers, null, useTimeServiceValues);
            }
        }

        /// <summary>
        /// Does the same local-time conversion with status 2u as GetWaveformTimestampsByCount, but
        /// over the given ranges. A conversion failure is logged and the values converted before it
        /// are returned.
        /// </summary>
        protected override IList<NormevexValue> GetWaveformTimestamps(CacheId id, IList<Range<DateTime>> timeRanges, CancellationTokenSource cancelToken)
        {
            IList<NormevexValue> result = new List<NormevexValue>();
            IList<AFValue> ivals = GetInterestingnessTimestamps(id, timeRanges);
            try
            {
                ivals.Each(
                    ival => result.Add(new NormevexValue(ival.Timestamp.ToLocalTime(), ival.ToDouble(), 2u)));
            }
            catch (Exception ex)
            {
                ex.Log(@"AFWaveformDataSource::Failed to convert data.");
            }
            return result;
        }

        /// <summary>
        ///     Gets the unit for a waveform
        /// </summary>
        /// <param name="wfHelper">The waveform information</param>
        /// <returns>The Unit for a waveform</returns>
        protected override Unit GetWaveformUnit(WaveformDataHelper wfHelper)
        {
            // Returns null when the helper has no entry for its own Id or the attribute's data
            // reference has no UOM; the entry is an AFAttribute as stored by GetWaveformInfo.
            Unit unit = null;
            wfHelper.WaveformInformation.TryGetValue(wfHelper.Id, out var waveformInfo);
            if (waveformInfo != null)
            {
                // this grabs the UOM based on the actual unit on the AF Attribute, not on the enum
                UOM uom = ((AFAttribute)waveformInfo).DataReference.UOM;
                if (uom != null)
                {
                    unit = provider.GetUnitFromUOM(uom);
                }
            }
            return unit;
        }

        /// <summary>
        /// Reads each helper's samples in turn and chains their start times. The first helper
        /// starts at queryTime, and each later one starts at the edge timestamp found by the
        /// previous helper that returned data. Forward reads pass on the first point of the first
        /// series; backward reads pass on its last point. A helper that returns nothing leaves the
        /// chained time unchanged.
        /// </summary>
        protected override IList<TimeSeriesData> GetPairedWaveformSamples(IList<WaveformDataHelper> helpers, DateTime queryTime, DateTime endTime, bool isForward, bool isForwardOnly)
        {
            IList<TimeSeriesData> allSamples = new List<TimeSeriesData>();
            DateTime priorTimestamp = DateTime.MinValue;
            foreach (var helper in helpers)
            {
                DateTime timestampToUse = queryTime;
                if (priorTimestamp != DateTime.MinValue)
                {
                    timestampToUse = priorTimestamp;
                }
                // Asks for 10% more samples than the nominal size, truncated to int. For example,
                // 1000 gives 1100, and 1005 gives 1105.5, truncated to 1105.
                var waveformQuerySize = (int)((helper.WaveformQuerySize) + (helper.WaveformQuerySize * 0.1));
                // Get Initial set of readings
                IList<TimeSeriesData> sampleSet = GetWaveformSamples(helper, timestampToUse, endTime, waveformQuerySize, isForward, isForwardOnly);
                // Only the first series of the set, the helper's own waveform, sets the next start
                // time; associated series do not.
                if (isForward && sampleSet.Count > 0 && sampleSet[0].Points.Count > 0)
                {
                    priorTimestamp = sampleSet[0].Points[0].TimeValue;
                }
                else if (!isForward && sampleSet.Count > 0 && sampleSet[0].Points.Count > 0)
                {
                    priorTimestamp = sampleSet[0].Points[sampleSet[0].Points.Count - 1].TimeValue;
                }
                allSamples.Append(sampleSet);
            }
            return allSamples;
        }

        /// <summary>
        /// Reads up to maxSamples recorded values of the helper's waveform attribute from queryTime
        /// in the chosen direction, pairs them with statuses, and adds one series per associated
        /// attribute over the same span. Returns empty when the helper has no attribute for its Id
        /// or no samples were found. A failure is logged and the series added before it are kept.
        /// </summary>
        protected override IList<TimeSeriesData> GetWaveformSamples(WaveformDataHelper helper, DateTime queryTime, DateTime endTime, int maxSamples, bool isForward, bool isForwardOnly)
        {
            IList<TimeSeriesData> waveformData = new List<TimeSeriesData>();
            helper.WaveformInformation.TryGetValue(helper.Id, out var waveformInfo);
            if (waveformInfo == null)
            {
                return waveformData;
            }
            var queryAFTime = new AFTime(queryTime.ToUniversalTime());
            var afAttribute = (AFAttribute)waveformInfo;

            // Excludes push, start and end constant values by the attribute's name, so only
            // waveform sample values come back; the associated data read below has no such filter.
            var filterExpr = string.Format("'{0}' <> {1} AND '{0}' <> {2} AND '{0}' <> {3}", afAttribute.Name,
                AFDataConstants.WaveformPushConstant, AFDataConstants.WaveformStartConstant,
                AFDataConstants.WaveformEndConstant);

            try
            {
                // waveform sample points
                IList<AFValue> waveformSamples = afBase.PIWrapper.RecordedValuesByCount(afAttribute, queryAFTime, maxSamples, isForward, AFBoundaryType.Inside, null, filterExpr);
                // sample statuses
                IList<AFValue> waveformStatuses = new List<AFValue>();
                IList<AFValue> measurementStatuses = new List<AFValue>();
                if (waveformSamples != null && waveformSamples.Count > 0)
                {
                    // Status and associated reads use the span from the first to the last sample
                    // returned.
                    var timeRange = new AFTimeRange(waveformSamples.First().Timestamp, waveformSamples.Last().Timestamp);

                    // Status comes from the waveform's own status attribute when there is one,
                    // otherwise from the attribute chosen on the primary measurement returned for
                    // the query time.
                    var dataPointStatus = afBase.GetStatusAttribute(afAttribute, provider);
                    if (dataPointStatus != null)
                    {
                        // Status reads use MaxSamplesOnPiSubscriptionUpdate, int.MaxValue, as
                        // their limit.
                        waveformStatuses = afBase.PIWrapper.RecordedValues(dataPointStatus, timeRange, AFBoundaryType.Inside, null, string.Empty, false, MaxSamplesOnPiSubscriptionUpdate);
                    }
                    else
                    {
                        Guid<IAsset> measurementId = GetPrimaryMeasurement(helper.Id, queryAFTime.UtcTime);

                        var provider = this.provider;
                        if (measurementId != Guid<IAsset>.Empty && provider != null)
                        {
                            var element = provider.GetAFElement(measurementId);
                            if (element != null)
                            {
                                dataPointStatus = afBase.GetAttributeToUse(element, string.Empty, provider);
                                if (dataPointStatus != null)
                                {
                                    waveformStatuses = afBase.PIWrapper.RecordedValues(dataPointStatus, timeRange, AFBoundaryType.Inside, null, string.Empty, false, MaxSamplesOnPiSubscriptionUpdate);
                                }
                            }
                        }
                    }

                    // add the items first
                    waveformData.Add(new TimeSeriesData(helper.Id,
                        new Range<DateTime>(queryTime, endTime), queryTime)
                    {
                        Points = ConvertAFSamplesToNormevexValues(isForward ? waveformSamples : waveformSamples.Reverse().ToList(), waveformStatuses)
                    });

                    // Associated series follow the waveform's own series. Each is read with
                    // PlotValues, using the waveform sample count as its interval count over the
                    // same span.
                    foreach (var val in helper.AssociatedIds)
                    {
                        helper.WaveformInformation.TryGetValue(val, out waveformInfo);
                        if (waveformInfo != null)
                        {
                            var afInfo = (AFAttribute)waveformInfo;
                            // PlotValues returns a reduced set of values suited to plotting over
                            // the span, not every recorded value.
                            var assocData = afBase.PIWrapper.PlotValues(afInfo, timeRange, waveformSamples.Count, null);
                            if (assocData != null && assocData.Count > 0)
                            {
                                var assocPointStatus = afBase.GetStatusAttribute(afInfo, provider);
                                if (assocPointStatus != null)
                                {
                                    // Associated statuses are read over the same span as the
                                    // waveform samples.
                                    measurementStatuses = afBase.PIWrapper.RecordedValues(assocPointStatus, timeRange, AFBoundaryType.Inside, null, string.Empty, false, MaxSamplesOnPiSubscriptionUpdate);
                                }
                            }

                            // A series is added for each associated id with an attribute; an empty
                            // PlotValues result gives an empty point list.
                            waveformData.Add(new TimeSeriesData(val,
                                new Range<DateTime>(queryTime, endTime), queryTime)
                            {
                                Points = ConvertAFSamplesToNormevexValues(isForward ? assocData : assocData.Reverse().ToList(), measurementStatuses)
                            });
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to GetWaveformSamples");
            }

            return waveformData;
        }

        /// <summary>
        ///     Converts AFValue to NormevexValue (a simple type of 'timestamp' and 'value')
        /// </summary>
        /// <param name="waveformSamples"></param>
        /// <param name="waveformStatuses"></param>
        /// <returns></returns>
        public static IList<NormevexValue> ConvertAFSamplesToNormevexValues(IList<AFValue> waveformSamples, IList<AFValue> waveformStatuses)
        {
            IList<NormevexValue> samplesOut = new List<NormevexValue>();
            try
            {
                // statusOffset only moves forward, so samples and statuses must both be in
                // ascending time order. Each sample then takes the latest status strictly before
                // it. For example, statuses at t=0, 5 and 10 with samples at 5, 7 and 12 give the
                // statuses at 0, 5 and 10. The sample at 5 keeps the status at 0 because the
                // comparison is strict.
                var statusOffset = 0;
                foreach (AFValue afValue in waveformSamples)
                {
                    // 2u is used when there are no statuses, when the status entry is null, or
                    // when the status cannot be converted.
                    uint statusFlag = 2u;
                    // The status will always start before the value. If it doesn't then it will stay the default.
                    if (statusOffset < waveformStatuses.Count)
                    {
                        var timestamp = afValue.Timestamp;
                        while (statusOffset + 1 < waveformStatuses.Count &&
                               waveformStatuses[statusOffset + 1].Timestamp < timestamp)
                        {
                            statusOffset++;
                        }

                        if (waveformStatuses[statusOffset] != null)
                        {
                            try
                            {
                                statusFlag = waveformStatuses[statusOffset].ToUint();
                            }
                            catch (Exception ex)
                            {
                                ex.Log("AFWaveformDataSource::Failed to convert data");
                            }
                        }
                    }

                    // Non-numeric values, values that are not good, and push constants are left
                    // out, so the output can be shorter than the input and its indexes need not
                    // line up with it.
                    if (afValue.TryToDouble(out var val))
                    {
                        if (afValue.IsGood && !AFDataConverter.IsWaveformPushConstant(val))
                        {
                            // Start and end markers and phase triggers are kept as points and
                            // flagged rather than removed.
                            var waveformStart = AFDataConverter.IsWaveformStartConstant(val);
                            var waveformEnd = AFDataConverter.IsWaveformEndConstant(val);
                            var phaseTrigger = AFDataConverter.IsPhaseTrigger(val);

                            try
                            {
                                samplesOut.Add(new NormevexValue(afValue.Timestamp.ToLocalTime(), val, statusFlag)
                                {
                                    IsWaveformStart = waveformStart,
                                    IsWaveformEnd = waveformEnd,
                                    IsPhaseTrigger = phaseTrigger
                                });
                            }
                            catch (Exception ex)
                            {
                                ex.Log(@"AFWaveformDataSource::Failed to convert data.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure outside the per-item handlers stops the conversion and returns the
                // points built so far.
                ex.Log(@"Failed to convert AF Values to Normevex Values");
            }
            return samplesOut;
        }

        #endregion Retrieval methods

        /// <summary>
        /// Resolves the target unit by its name, passed as both lookup arguments, then converts the
        /// AF UOM to the display Unit.
        /// </summary>
        protected override Unit GetToUnit(CacheId toUnitId)
        {
            var newUnit = (UOM)provider.GetUnitOfMeasurement(toUnitId.UnitName, toUnitId.UnitName);
            return provider.GetUnitFromUOM(newUnit);
        }
    }
}
