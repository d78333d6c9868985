/*
 * Wraps AF SDK and PI data access for display code. Most public queries take an AFAttribute and
 * route it one of two ways: to the attribute's PIPoint when no unit of measure is requested,
 * rewriting filter expressions from the attribute name to the point name, or to its AFData
 * otherwise. Points whose "step" attribute is true get their results reshaped into steps. For the
 * plot, recorded and interpolated queries, a PIConnectionException found inside the returned
 * values is rethrown with a context message; other failures are logged and give empty results. For
 * live data, callbacks are registered per PI point and signed up on PI data pipes with per-point
 * reference counts. Start runs a callback-queue consumer and two poller loops that slice pipe
 * events per subscriber and queue the callbacks.
 */
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Acts as both the query service and the live-update dispatcher. Subscription maps, the
    /// reference counts and the pipes are guarded by _lock, which subscribe, unsubscribe and
    /// ProcessUpdates all take.
    /// </summary>
    public class AFPIWrapper : IAFPIWrapper, IClientService
    {
        /// <summary>
        /// Held by the public and private subscribe and unsubscribe methods, each taking it again.
        /// C# locks are re-entrant, so the nested acquisition on the same thread does not deadlock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Snapshot pipe, read by CheckForUpdates for entries in subscribers.
        /// </summary>
        private readonly PIDataPipe piDataPipe;
        /// <summary>
        /// Archive pipe that SubscribeWaveformPiUpdate signs points onto; CheckForWaveformUpdates
        /// reads it.
        /// </summary>
        private readonly PIDataPipe piWaveformDataPipe;
        /// <summary>
        /// Maps each callback to the points it follows, each paired with the maximum number of
        /// events per point it receives in one dispatch.
        /// </summary>
        private readonly IDictionary<Action<IList<AFDataPipeEvent>, AFTime>, IList<Tuple<PIPoint, int>>> subscribers;
        /// <summary>
        /// Same shape as subscribers, but fed from the archive pipe. An entry is removed once its
        /// point list becomes empty.
        /// </summary>
        private readonly IDictionary<Action<IList<AFDataPipeEvent>, AFTime>, IList<Tuple<PIPoint, int>>> waveformSubscribers;
        /// <summary>
        /// Reference count per PI point, incremented once per point on every AddToPiDataPipe call.
        /// The pipe signup is removed only when the count would drop below one.
        /// </summary>
        private readonly IDictionary<PIPoint, int> piPointSubscriptionCount;
        /// <summary>
        /// Repeatedly invokes the two update checks handed to it in Start.
        /// </summary>
        private readonly IPoller updatePoller;
        /// <summary>
        /// Hands callback tasks from the poller threads to the single MakeCallbacks consumer, so
        /// subscriber callbacks run outside _lock and in queue order.
        /// </summary>
        private readonly BlockingCollection<Task> callbackQueue;
        /// <summary>
        /// Upper bound on snapshot events pulled from the pipe per poll.
        /// </summary>
        private const int MaxPiEventsToProcess = 1000;
        /// <summary>
        /// Upper bound on archive events pulled per poll; waveform updates can arrive in much
        /// larger batches than snapshots.
        /// </summary>
        private const int MaxPiWaveformEventsToProcess = 100000;
        

        /// <summary>
        /// Only creates the pipes and collections. Nothing is read or delivered until Start runs.
        /// </summary>
        public AFPIWrapper(IPoller subscriptionPoller)
        {
            this.piDataPipe = new PIDataPipe(AFDataPipeType.Snapshot);
            this.piWaveformDataPipe = new PIDataPipe(AFDataPipeType.Archive);

            this.updatePoller = subscriptionPoller;
            this.callbackQueue = new BlockingCollection<Task>();

            this.subscribers = new Dictionary<Action<IList<AFDataPipeEvent>, AFTime>, IList<Tuple<PIPoint, int>>>();
            this.waveformSubscribers = new Dictionary<Action<IList<AFDataPipeEvent>, AFTime>, IList<Tuple<PIPoint, int>>>();
            this.piPointSubscriptionCount = new Dictionary<PIPoint, int>();
        }

        /// <summary>
        /// Runs on its own task for the life of the object. GetConsumingEnumerable blocks while the
        /// queue is empty, and the loop ends only if the collection is marked complete. Each task
        /// runs on this thread, one at a time.
        /// </summary>
        private void MakeCallbacks()
        {
            foreach (var callback in this.callbackQueue.GetConsumingEnumerable())
            {
                try
                {
                    // The tasks are created unstarted in ProcessUpdates, so this is what actually
                    // invokes the subscriber callback.
                    callback.RunSynchronously();
                }
                catch (Exception exception)
                {
                    // Anything escaping a single task is logged so the loop goes on consuming
                    // later callbacks.
                    exception.Log("AFPIWrapper::Failed to callback");
                }
            }
        }

        /// <summary>
        /// The AF calls report a connection failure as a bad AFValue whose Value is the exception,
        /// not as a thrown error. This scans for the first such value, logs it, and throws a fresh
        /// PIConnectionException. The new exception keeps the server, status code and inner
        /// exception but carries the caller's context message. With no such value it returns and
        /// the list is used as is.
        /// </summary>
        private static void ThrowPiException(IList<AFValue> values, string additionalMessage)
        {
            var exceptionValue = values.FirstOrDefault(v => !v.IsGood && v.Value is PIConnectionException);
            if (exceptionValue != null)
            {
                var exception = exceptionValue.Value as PIConnectionException;
                exception.Log(additionalMessage);
                throw new PIConnectionException(exception.Server, additionalMessage, exception.StatusCode, exception.InnerException);
            }
        }

        /// <summary>
        /// This function wraps the PlotValues AF Call.
        /// </summary>
        /// <param name="att">This parameter is AFAttribute object on which PlotValues will call.</param>
        /// <param name="timeRange">This parameter defines the start and end time for which the data should be plotted</param>
        /// <param name="intervals">This parameter defines the total number of indices on the screen</param>
        /// <param name="uom">This parameter defines the UOM in which the data would be retrieved</param>
        /// <returns>An array of AFValue objects that lists the data value at each index</returns>
        public IList<AFValue> PlotValues(AFAttribute att, AFTimeRange timeRange, int intervals, UOM uom)
        {
            // The empty list is what a null attribute gets back.
            IList<AFValue> values = new List<AFValue>();

            if (att == null)
                return values;

            // The PIPoint route has no unit parameter. Any request with a UOM, or an attribute
            // with no point, goes through AFData, which converts units.
            if (uom == null && att.PIPoint != null)
            {
                values = PlotValues(att.PIPoint, timeRange, intervals);
            }
            else
            {
                values = PlotValues(att.Data, timeRange, intervals, uom);
            }
            
            // Runs after either route. It needs the PIPoint, so attributes without one are never
            // reshaped.
            if (IsStep(att.PIPoint))
            {
                values = PlotStepValues(values);
            }
            return values;
        }

        /// <summary>
        /// Returns the AF values, or an empty list when any failure other than
        /// PIConnectionException is logged.
        /// </summary>
        private static IList<AFValue> PlotValues(AFData data, AFTimeRange timeRange, int intervals, UOM uom)
        {
            try
            {
                IList<AFValue> values = new List<AFValue>();
                // When the attribute's data reference name maps to
                // AssetAttribute.AFConfig.Runuponce, fake is true and the plot call is skipped.
                // With no attribute or no data reference it stays false.
                var fake = data.Attribute == null || data.Attribute.DataReference == null ? false : new AssetAttribute().GetConfig(data.Attribute.DataReference.Name) == AssetAttribute.AFConfig.Runuponce;
                if(!fake)
                {
                    values = data.PlotValues(timeRange, intervals, uom).ToList();
                    ThrowPiException(values, string.Format("AFData::PlotValues ({0} - {1}) with {2} intervals. Data = {3} UOM = {4}", timeRange.StartTime, timeRange.EndTime, intervals, data.Attribute.GetPath(), uom != null ? uom.Abbreviation : "none"));
                }
                else
                {
                    // In this branch one value read at the range start is expected to hold an
                    // array. Each element becomes its own AFValue with that value's timestamp,
                    // converted by ToLocalTime, and its status. For example, an array of 3 numbers
                    // yields 3 values sharing one timestamp.
                    var value = data.Attribute.GetValue(timeRange.StartTime);
                    var valueArray = value.Value as Array;
                    foreach(var val in valueArray)
                    {
                        values.Add(new AFValue(val, AFExtensions.ToLocalTime(value.Timestamp), uom, value.Status));
                    }
                }

                return values;
            }
            catch (PIConnectionException)
            {
                // Rethrown so callers can react to lost connections. Every other exception ends in
                // the empty list below.
                throw;
            }
            catch (Exception exception)
            {
                exception.Log("Plot Values Failed");
            }
            
            return new List<AFValue>();
        }

        /// <summary>
        /// Calls the point's PlotValues directly, so values come in the point's native units.
        /// </summary>
        private static IList<AFValue> PlotValues(PIPoint piPoint, AFTimeRange timeRange, int intervals)
        {
            try
            {
                // ToList materialises the values so ThrowPiException can scan them and the caller
                // gets an indexable list.
                var values = piPoint.PlotValues(timeRange, intervals).ToList();
                ThrowPiException(values, string.Format("PIPoint::PlotValues ({0} - {1}) with {2} intervals. Point = {3}", timeRange.StartTime, timeRange.EndTime, intervals, piPoint.Name));

                return values;
            }
            catch (PIConnectionException)
            {
                throw;
            }
            catch (Exception exception)
            {
                exception.Log("Plot Values Failed");
            }
            
            return new List<AFValue>();
        }
        
        /// <summary>
        /// Routes like PlotValues and applies the same step reshaping afterwards. The count,
        /// direction, boundary and filter arguments are passed on unchanged, apart from the filter
        /// rewrite on the PIPoint route.
        /// </summary>
        public IList<AFValue> RecordedValuesByCount(AFAttribute att, AFTime startTime, int count, bool forward, AFBoundaryType boundaryType, UOM uom, string filterExpression, bool includedFilteredValues)
        {
            IList<AFValue> values = new List<AFValue>();

            if (att == null)
                return values;

            if (uom == null && att.PIPoint != null)
            {
                // Filter expressions name the attribute, but a PIPoint query must name the point.
                // Every occurrence of the attribute name is replaced. For example, with attribute
                // "Temp" and point "T101", "'Temp' > 50" becomes "'T101' > 50".
                var filterExp = filterExpression.IsNotNullOrEmpty() ? filterExpression.Replace(att.Name, att.PIPoint.Name) : filterExpression;
                values = RecordedValuesByCount(att.PIPoint, startTime, count, forward, boundaryType, filterExp, includedFilteredValues);
            }
            else
            {
                values = RecordedValuesByCount(att.Data, startTime, count, forward, boundaryType, uom, filterExpression, includedFilteredValues);
            }
            
            if (IsStep(att.PIPoint))
            {
                values = PlotStepValues(values);
            }
            return values;
        }

        /// <summary>
        /// Same error policy as the other AFData helpers. Connection failures propagate, anything
        /// else is logged and gives an empty list.
        /// </summary>
        private static IList<AFValue> RecordedValuesByCount(AFData data, AFTime startTime, int count, bool forward, AFBoundaryType boundaryType, UOM uom, string filterExpression, bool includedFilteredValues)
        {
            try
            {
                var values = data.RecordedValuesByCount(startTime, count, forward, boundaryType, uom, filterExpression, includedFilteredValues).ToList();
                ThrowPiException(values, string.Format("AFData::RecordedValuesByCount Data: {7} StartTime: {0} Count: {1} Forward: {2} BoundaryType: {3} UOM: {4} FilterExpression: {5} IncludedFilterValues: {6}", startTime, count, forward, boundaryType, uom != null ? uom.Abbreviation : "none", filterExpression, includedFilteredValues, data.Attribute.GetPath()));

                return values;
            }
            catch (PIConnectionException)
            {
                throw;
            }
            catch (Exception exception)
            {
                exception.Log("Recorded Values By Count FaileD");
            }

            return new List<AFValue>();
        }

        private static IList<AFValue> RecordedValuesByCount(PIPoint piPoint, AFTime startTime, int count, bool forward, AFBoundaryType boundaryType, string filterExpression, bool includedFilteredValues)
        {
            try
            {
                // This overload has no UOM, so the caller only uses it when no conversion was
                // asked for.
                var values = piPoint.RecordedValuesByCount(startTime, count, forward, boundaryType, filterExpression, includedFilteredValues).ToList();
                ThrowPiException(values, string.Format("PIPoint::RecordedValuesByCount Point: {6} StartTime: {0} Count: {1} Forward: {2} BoundaryType: {3} FilterExpression: {4} IncludedFilterValues: {5}", startTime, count, forward, boundaryType, filterExpression, includedFilteredValues, piPoint.Name));

                return values;
            }
            catch (PIConnectionException)
            {
                throw;
            }
            catch (Exception exception)
            {
                exception.Log("Recorded Values By Count FaileD");
            }

            return new List<AFValue>();
        }

        /// <summary>
        /// Same routing and step handling as PlotValues. On the PIPoint route a null or empty
        /// filter becomes an empty string, while the AFData route receives the filter exactly as
        /// given.
        /// </summary>
        public IList<AFValue> InterpolatedValues(AFAttribute att, AFTimeRange timeRange, AFTimeSpan interval, UOM uom, string filterExpression, bool includeFilteredValues)
        {
            IList<AFValue> values = new List<AFValue>();

            if (att == null)
                return values;

            if (uom == null && att.PIPoint != null)
            {
                var exp = string.Empty;
                if (filterExpression.IsNotNullOrEmpty())
                {
                    exp = filterExpression.Replace(att.Name, att.PIPoint.Name);
                }
                values = InterpolatedValues(att.PIPoint, timeRange, interval, exp, includeFilteredValues);
            }
            else
            {
                values = InterpolatedValues(att.Data, timeRange, interval, uom, filterExpression, includeFilteredValues);
            }
            
            if (IsStep(att.PIPoint))
            {
                values = PlotStepValues(values);
            }
            return values;
        }

        private static IList<AFValue> InterpolatedValues(AFData data, AFTimeRange timeRange, AFTimeSpan interval, UOM uom, string filterExpression, bool includeFilteredValues)
        {
            try
            {
                // The result is passed on without ToList. ThrowPiException only needs to enumerate
                // it.
                var values = data.InterpolatedValues(timeRange, interval, uom, filterExpression, includeFilteredValues);
                ThrowPiException(values, string.Format("AFData::InterpolatedValues Data: {6} StartTime: {0} EndTime: {1} Interval: {2} UOM: {3} FilterExpression: {4} IncludedFilterValues: {5}", timeRange.StartTime, timeRange.EndTime, interval, uom != null ? uom.Abbreviation : "none", filterExpression, includeFilteredValues, data.Attribute.GetPath()));

                return values;
            }
            catch (PIConnectionException)
            {
                throw;
            }
            catch (Exception exception)
            {
                exception.Log("Interpolated Values Failed");
            }

            return new List<AFValue>();
        }

        private static IList<AFValue> InterpolatedValues(PIPoint piPoint, AFTimeRange timeRange, AFTimeSpan interval, string filterExpression, bool includeFilteredValues)
        {
            try
            {
                var values = piPoint.InterpolatedValues(timeRange, interval, filterExpression, includeFilteredValues);
                ThrowPiException(values, string.Format("PIPoint::InterpolatedValues Point: {5} StartTime: {0} EndTime: {1} Interval: {2} FilterExpression: {3} IncludedFilterValues: {4}", timeRange.StartTime, timeRange.EndTime, interval, filterExpression, includeFilteredValues, piPoint.Name));

                return values;
            }
            catch (PIConnectionException)
            {
                throw;
            }
            catch (Exception exception)
            {
                exception.Log("Interpolated Values Failed");
            }

            return new List<AFValue>();
        }
           
        /// <summary>
        /// Adds a retry loop to the same routing. If the server rejects the query as too many
        /// samples, the range is halved, keeping its end time, and retried, up to 10 attempts. Step
        /// reshaping is not applied here.
        /// </summary>
        public IList<AFValue> RecordedValues(AFAttribute att, AFTimeRange timeRange, AFBoundaryType boundaryType, UOM uom, string filterExpression, bool includeFilteredValues, int maxCount)
        {
            IList<AFValue> values = new List<AFValue>();

            if (att == null)
                return values;

            // Set only after a query returns, so a rejected attempt leaves the loop running.
            bool retrieved = false;

            for (int i = 0; i < 10; i++)
            {
                if (retrieved)
                    break;
                try
                {
                    if (uom == null && att.PIPoint != null)
                    {
                        var filterExp = filterExpression.IsNotNullOrEmpty() ? filterExpression.Replace(att.Name, att.PIPoint.Name) : filterExpression;
                        values = RecordedValues(att.PIPoint, timeRange, boundaryType, filterExp, includeFilteredValues, maxCount);
                    }
                    else
                    {
                        values = RecordedValues(att.Data, timeRange, boundaryType, uom, filterExpression, includeFilteredValues, maxCount);
                    }

                    retrieved = true;
                }
                catch (AFData_TooManyDataSamplesException)
                {
                    // Halving keeps the most recent half. For example, 08:00–16:00 becomes
                    // 12:00–16:00, then 14:00–16:00. If all 10 attempts are rejected, values is
                    // still the empty list from the start.
                    var newSpan = TimeSpan.FromMinutes(timeRange.Span.TotalMinutes / 2);
                    var newStart = timeRange.EndTime.UtcTime.Subtract(newSpan);
                    timeRange = new AFTimeRange(new AFTime(newStart), timeRange.EndTime);
                    Log.AtWarning("Caught AFData_TooManyDataSamplesException. Retrying with query range " + timeRange.ToString());
                    continue;
                }
            }

            return values;
        }

        /// <summary>
        /// Like the other AFData helpers, with one addition. A PIException with status code -11091
        /// becomes AFData_TooManyDataSamplesException, which the public RecordedValues catches to
        /// shrink its range. Any other PIException is dropped and an empty list returned.
        /// </summary>
        private static IList<AFValue> RecordedValues(AFData data, AFTimeRange timeRange, AFBoundaryType boundaryType, UOM uom, string filterExpression, bool includeFilteredValues, int maxCount)
        {
            try
            {
                var values = data.RecordedValues(timeRange, boundaryType, uom, filterExpression, includeFilteredValues, maxCount).ToList();
                ThrowPiException(values, string.Format("AFData::RecordedValues Data: {7} StartTime: {0} EndTime: {1} BoundaryType: {2} UOM: {3} FilterExpression: {4} IncludedFilterValues: {5}, MaxCount: {6}", timeRange.StartTime, timeRange.EndTime, boundaryType, uom != null ? uom.Abbreviation : "none", filterExpression, includeFilteredValues, maxCount, data.Attribute.GetPath()));

                return values;
            }
            catch (PIConnectionException)
            {
                throw;
            }
            catch (PIException exception)
            {
                // No log entry is written for a PIException on either branch. Only this status
                // code is escalated, and every other code falls through to the empty list.
                if(exception.StatusCode == -11091)
                {
                    throw new AFData_TooManyDataSamplesException();
                }
            }
            catch (Exception exception)
            {
                exception.Log("Recorded Values AFData Failed");
            }

            return new List<AFValue>();
        }

        private static IList<AFValue> RecordedValues(PIPoint piPoint, AFTimeRange timeRange, AFBoundaryType boundaryType, string filterExpression, bool includeFilteredValues, int maxCount)
        {
            try
            {
                // Mirrors the AFData helper, including the -11091 mapping, but queries the point
                // directly without unit conversion.
                var values = piPoint.RecordedValues(timeRange, boundaryType, filterExpression, includeFilteredValues, maxCount).ToList();
                ThrowPiException(values, string.Format("PIPoint::RecordedValues Point: {6} StartTime: {0} EndTime: {1} BoundaryType: {2} FilterExpression: {3} IncludedFilterValues: {4}, MaxCount: {5}", timeRange.StartTime, timeRange.EndTime, boundaryType, filterExpression, includeFilteredValues, maxCount, piPoint.Name));

                return values;
            }
            catch (PIConnectionException)
            {
                throw;
            }
            catch (PIException exception)
            {
                if (exception.StatusCode == -11091)
                {
                    throw new AFData_TooManyDataSamplesException();
                }
            }
            catch (Exception exception)
            {
                exception.Log("Recorded Values PIPoint Failed");
            }

            return new List<AFValue>();
        }

        /// <summary>
        /// For each subscriber, takes at most the wanted number of events per point from the batch,
        /// in batch order. It then queues one callback task with those events and the latest of the
        /// per-point first-event timestamps. For example, if point A's first event is at 10:00 and
        /// B's at 10:02, the callback receives 10:02, or AFTime.MinValue when nothing matched. Runs
        /// under _lock so subscriptions cannot change mid-dispatch.
        /// </summary>
        private void ProcessUpdates(IList<AFDataPipeEvent> orderedResults, IDictionary<Action<IList<AFDataPipeEvent>, AFTime>, IList<Tuple<PIPoint, int>>> subscriberList, bool processIfNoEvents)
        {
            lock (_lock)
            foreach (var subscriber in subscriberList)
            {
                var callback = subscriber.Key;
                var subscriberInfo = subscriber.Value;
                // Created inside the loop, so each queued lambda captures its own list and
                // timestamp rather than one shared across subscribers.
                var subscriberEvents = new List<AFDataPipeEvent>();
                
                var timestamp = AFTime.MinValue;
                foreach (var si in subscriberInfo)
                {
                    var piPoint = si.Item1;
                    var eventsWanted = si.Item2;

                    // Take keeps only the earliest events for the point in the pipe's order.
                    // Events beyond the subscriber's count are not delivered to it.
                    var eventResults = orderedResults.Where(r => piPoint == r.Value.PIPoint).Take(eventsWanted).ToList();

                    var firstResult = eventResults.FirstOrDefault();
                    if (firstResult != null && firstResult.Value.Timestamp > timestamp)
                    {
                        timestamp = firstResult.Value.Timestamp;
                    }

                    subscriberEvents.Append(eventResults);
                }

                // With processIfNoEvents false, as both callers pass it, a subscriber with no
                // matching events gets no callback for this batch.
                if (processIfNoEvents || subscriberEvents.Count > 0)
                { 
                    // The task is created unstarted. MakeCallbacks runs it later on its own
                    // thread, so the callback never runs while _lock is held.
                    this.callbackQueue.TryAdd(new Task(() => callback(subscriberEvents, timestamp)));
                }
            }
        }

        /// <summary>
        /// Polled by updatePoller. The archive pipe is read only while waveform subscribers exist.
        /// </summary>
        private void CheckForWaveformUpdates()
        {
            if (this.waveformSubscribers.Count > 0)
            {
                IList<AFDataPipeEvent> results =
                    this.piWaveformDataPipe.GetUpdateEvents(MaxPiWaveformEventsToProcess).ToList();

                // The whole batch is dispatched only if at least one event value converts to
                // 810001. Otherwise the events just read from the pipe are not passed on.
                if (results.FirstOrDefault(r => Convert.ToInt32(r.Value.Value) == 810001) != null)
                {
                    this.ProcessUpdates(results, this.waveformSubscribers, false);
                }
            }
        }

        /// <summary>
        /// Reads up to 1000 snapshot events per poll and hands them all to ProcessUpdates, but only
        /// while snapshot subscribers exist.
        /// </summary>
        private void CheckForUpdates()
        {
            if (this.subscribers.Count > 0)
            {
                List<AFDataPipeEvent> results = piDataPipe.GetUpdateEvents(MaxPiEventsToProcess).ToList();
                this.ProcessUpdates(results, this.subscribers, false);
            }
        }

        /// <summary>
        /// Attributes without a PIPoint are skipped when resolving points. A callback that
        /// subscribes again is merged into its existing entry.
        /// </summary>
        public void SubscribeWaveformPiUpdate(Action<IList<AFDataPipeEvent>, AFTime> piEventSubscriber, IList<AFAttribute> afAttributes, int numberOfEvents)
        {
            lock (_lock)
            {
                var piPoints = GetPiPointsFromAfAttributes(afAttributes);
                SubscribeWaveformPiUpdate(piEventSubscriber, piPoints, numberOfEvents);
            }
        }

        /// <summary>
        /// Creates the subscriber entry on first use. AddToPiDataPipe then updates that entry in
        /// place, since the dictionary holds a reference to the same list.
        /// </summary>
        private void SubscribeWaveformPiUpdate(Action<IList<AFDataPipeEvent>, AFTime> piEventSubscriber, IList<PIPoint> piPoints, int numberOfEvents)
        {
            lock (_lock)
            {
                IList<Tuple<PIPoint, int>> subscriptionInfo;
                if (!this.waveformSubscribers.TryGetValue(piEventSubscriber, out subscriptionInfo))
                {
                    subscriptionInfo = new List<Tuple<PIPoint, int>>();
                    this.waveformSubscribers.Add(piEventSubscriber, subscriptionInfo);
                }

                AddToPiDataPipe(piPoints, numberOfEvents, subscriptionInfo, this.piWaveformDataPipe);
            }
        }

        /// <summary>
        /// For each point: increment the global reference count, record or raise this subscriber's
        /// event count, and sign the point onto the pipe if the server does not already list it. A
        /// repeat subscription keeps the larger event count. For example, subscribing a point with
        /// 5 and then 3 leaves 5, but the reference count still rises to 2.
        /// </summary>
        private void AddToPiDataPipe(IList<PIPoint> piPoints, int numberOfEvents, IList<Tuple<PIPoint, int>> subscriptionInfo, PIDataPipe piDataPipe)
        {
            if (subscriptionInfo == null)
            {
                return;
            }

            foreach (var piPoint in piPoints)
            {
                // Add/increment PI point ref count.
                if (this.piPointSubscriptionCount.ContainsKey(piPoint))
                {
                    this.piPointSubscriptionCount[piPoint]++;
                } 
                else
                {
                    this.piPointSubscriptionCount.Add(piPoint, 1);
                }

                // Looks up the subscriber's existing tuple for the point. Tuples are immutable, so
                // raising the count means replacing the tuple.
                var currentSubscription = subscriptionInfo.FirstOrDefault(si => si.Item1 == piPoint);

                if (currentSubscription?.Item1 != null)
                {
                    if (currentSubscription.Item2 < numberOfEvents)
                    {
                        // remove outdated subscription
                        subscriptionInfo.Remove(currentSubscription);

                        // add subscription with a greater number of events
                        subscriptionInfo.Add(Tuple.Create(piPoint, numberOfEvents));
                    }
                }
                else
                {
                    subscriptionInfo.Add(Tuple.Create(piPoint, numberOfEvents));
                }

                // Checks the pipe's current signups for the point's server so a point is not
                // signed up twice.
                var currentSignups = piDataPipe.ListSignUpsByServer(piPoint.Server);
                if (currentSignups == null || !currentSignups.Contains(piPoint))
                {
                    piDataPipe.AddSignups(new List<PIPoint> { piPoint });
                }
            }
        }

        /// <summary>
        /// Resolves attributes to points the same way as subscribing, so only points with a PIPoint
        /// are released.
        /// </summary>
        public void UnsubscribeWaveformPiUpdate(Action<IList<AFDataPipeEvent>, AFTime> piEventSubscriber, IList<AFAttribute> afAttributes)
        {
            lock (_lock)
            {
                var piPoints = GetPiPointsFromAfAttributes(afAttributes);
                UnsubscribeWaveformPiUpdate(piEventSubscriber, piPoints);
            }
        }

        /// <summary>
        /// Looks the callback up by delegate equality. A callback that was never subscribed is
        /// ignored.
        /// </summary>
        private void UnsubscribeWaveformPiUpdate(Action<IList<AFDataPipeEvent>, AFTime> piEventSubscriber, IList<PIPoint> piPoints)
        {
            lock (_lock)
            {
                var subscriber = this.waveformSubscribers.FirstOrDefault(s => s.Key == piEventSubscriber);
                if (subscriber.Key != null)
                {
                    // The subscriber is dropped only when it has no points left.
                    RemoveFromPiDataPipe(piPoints, subscriber.Value, this.piWaveformDataPipe);
                    // Checked after the removal, when the subscriber's point list may have been
                    // emptied.
                    if (subscriber.Value.Count == 0)
                    {
                        // Removes the key/value pair found above. Its value is the same list
                        // stored in the dictionary, so the pair matches.
                        this.waveformSubscribers.Remove(subscriber);
                    }
                }
            }
        }

        /// <summary>
        /// For each known point, either releases the last reference or just decrements the count.
        /// Releasing the last reference removes the pipe signup, the count entry and this
        /// subscriber's tuple. Decrementing keeps the signup for other references and removes only
        /// this subscriber's tuple. Points with no count entry are skipped.
        /// </summary>
        private bool RemoveFromPiDataPipe(IList<PIPoint> piPoints, IList<Tuple<PIPoint, int>> subscriberPoints, PIDataPipe piDataPipe)
        {
            var remainingPointsSubscribedTo = false;
            foreach (var piPoint in piPoints)
            {
                if (this.piPointSubscriptionCount.ContainsKey(piPoint))
                {
                    // A count of 1 means this is the last reference, so the signup goes away.
                    if (this.piPointSubscriptionCount[piPoint] <= 1)
                    {
                        piDataPipe.RemoveSignups(new List<PIPoint> { piPoint });
                        this.piPointSubscriptionCount.Remove(piPoint);

                        var oldPiPointAndNumberOfEventsTuple = subscriberPoints.FirstOrDefault(v => v.Item1 == piPoint);
                        if (oldPiPointAndNumberOfEventsTuple != null && oldPiPointAndNumberOfEventsTuple.Item1 != null)
                        {
                            subscriberPoints.Remove(oldPiPointAndNumberOfEventsTuple);
                        }

                    }
                    else
                    {
                        // decrement ref count
                        this.piPointSubscriptionCount[piPoint]--;
                        // The decremented point stays signed up, but this subscriber stops
                        // receiving its events.
                        subscriberPoints.Remove(subscriberPoints.FirstOrDefault(v => v.Item1 == piPoint));
                        remainingPointsSubscribedTo = true;
                    }
                }
            }

            // Returns true when any of the given points is still referenced elsewhere.
            return remainingPointsSubscribedTo;
        } 

        /// <summary>
        /// Routes only on whether the attribute has a PIPoint, because summaries take no unit. A
        /// null attribute gives an empty dictionary.
        /// </summary>
        public IDictionary<AFSummaryTypes, AFValue> Summary(AFAttribute att, AFTimeRange timeRange, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFTimestampCalculation timestampCalculation)
        {
            IDictionary<AFSummaryTypes, AFValue> values = new Dictionary<AFSummaryTypes, AFValue>();
            if (att != null)
            {
                values = att.PIPoint == null ? Summary(att.Data, timeRange, summaryType, calculationBasis, timestampCalculation) : Summary(att.PIPoint, timeRange, summaryType, calculationBasis, timestampCalculation);
            }
            return values;
        }

        /// <summary>
        /// Catches every exception, including connection failures, logs it and returns an empty
        /// dictionary. Unlike the value queries, nothing is rethrown.
        /// </summary>
        private static IDictionary<AFSummaryTypes, AFValue> Summary(AFData data, AFTimeRange timeRange, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFTimestampCalculation timestampCalculation)
        {
            try
            {
                return data.Summary(timeRange, summaryType, calculationBasis, timestampCalculation);
            }
            catch (Exception exception)
            {
                exception.Log("Summary AFData failed.");
            }

            return new Dictionary<AFSummaryTypes, AFValue>();
        }
        
        /// <summary>
        /// Same policy as the AFData summary: any failure is logged and yields an empty dictionary.
        /// </summary>
        private static IDictionary<AFSummaryTypes, AFValue> Summary(PIPoint piPoint, AFTimeRange timeRange, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFTimestampCalculation timestampCalculation)
        {
            try
            {
                return piPoint.Summary(timeRange, summaryType, calculationBasis, timestampCalculation);
            }
            catch (Exception exception)
            {
                exception.Log("Summary PIPoint failed.");
            }

            return new Dictionary<AFSummaryTypes, AFValue>();
        }

        /// <summary>
        /// Routes on PIPoint alone and rewrites the filter expression from attribute name to point
        /// name, as RecordedValuesByCount does. No step reshaping is applied.
        /// </summary>
        public IDictionary<AFSummaryTypes, AFValues> FilteredSummaries(AFAttribute att, AFTimeRange timeRange, AFTimeSpan summaryDuration, string filterExpression, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFSampleType sampleType, AFTimeSpan sampleInterval, AFTimestampCalculation timestampCalculation)
        {
            IDictionary<AFSummaryTypes, AFValues> values = new Dictionary<AFSummaryTypes, AFValues>();

            if (att == null)
                return values;

            if (att.PIPoint != null)
            {
                var filterExp = filterExpression.IsNotNullOrEmpty() ? filterExpression.Replace(att.Name, att.PIPoint.Name) : filterExpression;
                values = FilteredSummaries(att.PIPoint, timeRange, summaryDuration, filterExp, summaryType, calculationBasis, sampleType, sampleInterval, timestampCalculation);
            }
            else
            {
                values = FilteredSummaries(att.Data, timeRange, summaryDuration, filterExpression, summaryType, calculationBasis, sampleType, sampleInterval, timestampCalculation);
            }
            return values;
        }

        private static IDictionary<AFSummaryTypes, AFValues> FilteredSummaries(AFData data, AFTimeRange timeRange, AFTimeSpan summaryDuration, string filterExpression, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFSampleType sampleType, AFTimeSpan sampleInterval, AFTimestampCalculation timestampCalculation)
        {
            try
            {
                // Every exception, including connection failures, is logged and turned into an
                // empty dictionary.
                return data.FilteredSummaries(timeRange, summaryDuration, filterExpression, summaryType, calculationBasis, sampleType, sampleInterval, timestampCalculation);
            }
            catch (Exception exception)
            {
                exception.Log("FilteredSummaries Failed");
            }

            return new Dictionary<AFSummaryTypes, AFValues>();
            
        }

        private static IDictionary<AFSummaryTypes, AFValues> FilteredSummaries(PIPoint piPoint, AFTimeRange timeRange, AFTimeSpan summaryDuration, string filterExpression, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFSampleType sampleType, AFTimeSpan sampleInterval, AFTimestampCalculation timestampCalculation)
        {
            try
            {
                // Receives the rewritten filter, so the expression names the point rather than the
                // attribute.
                return piPoint.FilteredSummaries(timeRange, summaryDuration, filterExpression, summaryType, calculationBasis, sampleType, sampleInterval, timestampCalculation);
            }
            catch (Exception exception)
            {
                exception.Log("FilteredSummaries Failed");
            }

            return new Dictionary<AFSummaryTypes, AFValues>();
        }

        /// <summary>
        /// Begins delivery. The consumer task is started first; tasks queued before it runs simply
        /// wait in the blocking collection. Both checks are registered on the same poller.
        /// </summary>
        public void Start()
        {
            Task.Factory.StartAction(this.MakeCallbacks);

            this.updatePoller.Loop(this.CheckForUpdates);
            this.updatePoller.Loop(this.CheckForWaveformUpdates);
        }

        /// <summary>
        /// Turns a series into step shape. A value that differs from the next one is followed by a
        /// copy of itself stamped 1 ms before the next timestamp. For example, 5@10:00 and 7@10:05
        /// become 5@10:00, 5@10:04:59.999, 7@10:05. Null entries are dropped, and if anything fails
        /// the input list is returned unchanged.
        /// </summary>
        public static IList<AFValue> PlotStepValues(IList<AFValue> values)
        {
            IList<AFValue> plotValues = new List<AFValue>();
            try
            {
                
                for (var i = 0; i < values.Count; i++)
                {
                    if (values[i] != null)
                    {
                        plotValues.Add(values[i]);
                        
                        if (i + 1 < values.Count)
                        {
                            if (values[i + 1] != null)
                            {
                                // Values are compared as float, so non-numeric values make Convert
                                // throw, which lands in the catch below.
                                if (Convert.ToSingle(values[i].Value) != Convert.ToSingle(values[i + 1].Value))
                                {
                                    var plotValue = values[i + 1].Timestamp.UtcTime.AddMilliseconds(-1);
                                    // Skips the extra point when the next value is 1 ms or less
                                    // after the current one, so the output timestamps keep
                                    // increasing.
                                    if (plotValue > values[i].Timestamp.UtcTime)
                                    {
                                        plotValues.Add(
                                            new AFValue(values[i]) { Timestamp = new AFTime(plotValue) });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                exception.Log("Failed to generate plot step values");
                plotValues = values;
            }

            return plotValues;
        }

        /// <summary>
        /// Loads the point's "step" attribute only if it is not loaded yet, then reads it as a
        /// bool. A null point, a missing attribute or a failed load all count as not step.
        /// </summary>
        private static bool IsStep(PIPoint piPoint)
        {
            var step = false;
            try
            {
                if (piPoint != null)
                {
                    if (!piPoint.IsAttributeLoaded("step"))
                    {
                        piPoint.LoadAttributes("step");
                    }
                    var stepObject = piPoint.GetAttribute("step");
                    if (stepObject != null)
                    {
                        step = Convert.ToBoolean(stepObject);
                    }
                }
            }
            catch (Exception exception)
            {
                exception.Log("Failed to get step value from pi point: " + (piPoint != null ? piPoint.Name : "NULL"));
            }

            return step;
        }

        /// <summary>
        /// Attributes without a PIPoint are skipped, so the result can be shorter than the input.
        /// </summary>
        private static IList<PIPoint> GetPiPointsFromAfAttributes(IList<AFAttribute> afAttributes)
        {
            IList<PIPoint> piPoints = new List<PIPoint>();
            foreach (var att in afAttributes)
            {
                if (att.PIPoint != null)
                {
                    piPoints.Add(att.PIPoint);
                }
            }

            return piPoints;
        }
    }
}
