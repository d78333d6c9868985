/*
 * Merges a series of data samples with a separate series of status changes into one NormevexValue
 * list, restricted to each valid time range clipped to a query range. Both inputs are expected in
 * ascending time order, because the two cursors, valueIndex and statusIndex, only move forward and
 * are shared across all ranges. GetNextValueAndStatus produces the next merged sample and pairs a
 * value with a status when their timestamps lie within 2 ms. Merge appends each sample through
 * AddNextSample, which adds hold points for step series. GetValueAtTime creates held or
 * interpolated points at range edges. A null entry in the output marks a gap in time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core.DataTranslator {
    public class DataAndStatusMerger {
        #region constants

        /// <summary>
        /// Two timestamps this close, inclusive, count as the same instant. The same amount also
        /// widens each clipped range on both sides.
        /// </summary>
        private const int TimestampToleranceInMilliseconds = 2;

        #endregion constants

        #region constructor

        public DataAndStatusMerger() {} 

        #endregion constructor

        /// <summary>
        /// isLastValueExtended is reset on entry. It is set only when the end-extension branch runs
        /// for the final range.
        /// </summary>
        public IList<NormevexValue> Merge(IList<NormevexValue> values, IList<NormevexValue> statuses, IList<Range<DateTime>> validTimeRanges, Range<DateTime> queryTimeRange, bool shouldExtendLastValue, bool isDiscrete, bool isStep, ref bool isLastValueExtended)  {
            IList<NormevexValue> valuesAndStatuses = new List<NormevexValue>();
            isLastValueExtended = false;

            // A leading null tells the client that the first valid range starts after the query
            // start.
            if (validTimeRanges.Count > 0 && validTimeRanges[0].Start > queryTimeRange.Start) {
                valuesAndStatuses.Add(null);
            }

            var valueIndex = 0;
            var statusIndex = 0;

            var hasQueryStatus = statuses.Any(status => !status.Status.HasFlag(DataStatus.Valid));
            NormevexValue valueStatusOnRangeBoundary = null;

            for (var timeRangeIndex = 0; timeRangeIndex < validTimeRanges.Count; timeRangeIndex++) {
                // A valid range 10:05:00.000–10:20:00.000 under a query of 10:00–10:10 becomes
                // 10:04:59.998–10:10:00.002.
                var timeRangeStart = queryTimeRange.Start < validTimeRanges[timeRangeIndex].Start ? SubtractTimeTolerance(validTimeRanges[timeRangeIndex].Start) : SubtractTimeTolerance(queryTimeRange.Start);
                var timeRangeEnd = queryTimeRange.End < validTimeRanges[timeRangeIndex].End ? AddTimeTolerance(queryTimeRange.End) : AddTimeTolerance(validTimeRanges[timeRangeIndex].End);

                var adjustedTimeRange = new Range<DateTime>(timeRangeStart, timeRangeEnd);

                // lastValueIndex records the value cursor so the discrete checks below can tell
                // whether a fetch consumed a value entry.
                int lastValueIndex = valueIndex;
                NormevexValue valueAndStatus = null;
                // Of previous time range has metrixvalue's after current time range start time then we add it to the current range, else we go GetNextValueAndStatus
                if (valueStatusOnRangeBoundary.IsNotNull() && valueStatusOnRangeBoundary.TimeValue >= timeRangeStart) {
                    valueAndStatus = valueStatusOnRangeBoundary;
                }
                else {
                    // With no earlier sample passed in, a value fetched before any skipped entry
                    // gets DataStatus.LastValue as its status.
                    valueAndStatus = GetNextValueAndStatus(values, statuses, null, timeRangeStart, isDiscrete, isStep, ref valueIndex, ref statusIndex);
                }
                NormevexValue interpolatedValue;

                if (valueAndStatus.IsNotNull() && valueAndStatus.TimeValue <= adjustedTimeRange.End) {
                    // For every range after the first, continuous series get a point at the range
                    // start when the first sample is more than 2 ms later. GetValueAtTime treats
                    // that sample as its "before" point. Because the range start precedes it, the
                    // sample's data is held at the start instead of being interpolated.
                    if (!IsInTolerance(timeRangeStart, valueAndStatus.TimeValue) && (timeRangeIndex != 0) && !isDiscrete) {
                        interpolatedValue = GetValueAtTime(values, adjustedTimeRange.Start, valueAndStatus, isStep, ref valueIndex);
                        if (interpolatedValue != null) {
                            valuesAndStatuses.Add(interpolatedValue);
                        }
                    }

                    // Discrete series add a sample only when the fetch advanced the value cursor,
                    // so a fetch driven purely by a status change does not repeat the previous
                    // value.
                    if (!isDiscrete || lastValueIndex != valueIndex) {
                        valuesAndStatuses.Append(this.AddNextSample(valuesAndStatuses, valueAndStatus, isStep));
                    }
                    lastValueIndex = valueIndex;

                    // Each later fetch queries from the current sample's time. The loop stops at
                    // the first sample beyond the widened range end, which stays in
                    // valueAndStatus.
                    valueAndStatus = GetNextValueAndStatus(values, statuses, valueAndStatus, valueAndStatus.TimeValue, isDiscrete, isStep, ref valueIndex, ref statusIndex);
                    while (valueAndStatus.IsNotNull() && valueAndStatus.TimeValue <= adjustedTimeRange.End) {
                        if (!isDiscrete || lastValueIndex != valueIndex) {
                            // If this was the last added metrixvalue the client will contain null value metrixvalue on last index.
                            // In this case we will also add the sample to the chart
                            if (valuesAndStatuses.Count == 0 || valuesAndStatuses[valuesAndStatuses.Count - 1] == null || (valuesAndStatuses[valuesAndStatuses.Count - 1].TimeValue != valueAndStatus.TimeValue.ToLocalTime() ||
                                                                                                                            valuesAndStatuses[valuesAndStatuses.Count - 1].DataValue != valueAndStatus.DataValue)) {
                                valuesAndStatuses.Append(this.AddNextSample(valuesAndStatuses, valueAndStatus, isStep));
                            }
                        }
                        lastValueIndex = valueIndex;
                        valueAndStatus = GetNextValueAndStatus(values, statuses, valueAndStatus, valueAndStatus.TimeValue, isDiscrete, isStep, ref valueIndex, ref statusIndex);
                    }
                }

                // A trailing null means nothing was added since the last gap marker, so neither an
                // end point nor a second separator is added.
                if (valuesAndStatuses.Count == 0 || valuesAndStatuses[valuesAndStatuses.Count - 1] != null) {
                    // For continuous series that should extend, when the last entry lies more than
                    // 2 ms before the range end, a point is created at the earlier of the widened
                    // end and DateTime.Now. That point is held or interpolated from the last
                    // entry.
                    if (shouldExtendLastValue && !isDiscrete && valuesAndStatuses.Count > 0 && timeRangeIndex <= (validTimeRanges.Count - 1) && valuesAndStatuses[valuesAndStatuses.Count - 1] != null &&
                        !IsInTolerance(valuesAndStatuses[valuesAndStatuses.Count - 1].TimeValue, timeRangeEnd)) {

                        var now = DateTime.Now;
                        var lastTimeValue = (adjustedTimeRange.End < now) ? adjustedTimeRange.End : now;

                        interpolatedValue = GetValueAtTime(values, lastTimeValue, valuesAndStatuses[valuesAndStatuses.Count - 1], isStep, ref valueIndex);
                        // The end point is dropped when its local-time timestamp equals the last
                        // entry's timestamp.
                        if ((valuesAndStatuses.Count != 0) && (valuesAndStatuses[valuesAndStatuses.Count - 1] != null) && (interpolatedValue != null) &&
                            (valuesAndStatuses[valuesAndStatuses.Count - 1].TimeValue != interpolatedValue.TimeValue.ToLocalTime())) {
                            valuesAndStatuses.Append(this.AddNextSample(valuesAndStatuses, interpolatedValue, isStep));
                        }
                        if (shouldExtendLastValue && timeRangeIndex == (validTimeRanges.Count - 1)) {
                            isLastValueExtended = true;
                        }
                    }

                    // Adding null value notifies the client that we switch to a new time range
                    if (timeRangeIndex < (validTimeRanges.Count - 1)) {
                        valuesAndStatuses.Add(null);
                    }
                }

                // Save last value that was not added on range boundary
                valueStatusOnRangeBoundary = valueAndStatus;
            }

            return valuesAndStatuses;
        }

        /// <summary>
        /// Returns one or two samples. For step series, when the next sample is more than 2 ms
        /// after a non-null last entry and differs in data or status, a copy of the previous level
        /// is placed 1 ms before it. For example, last (10:00:00.000, 5) and next (10:00:10.000, 7)
        /// give (10:00:09.999, 5) followed by (10:00:10.000, 7).
        /// </summary>
        private IList<NormevexValue> AddNextSample(IList<NormevexValue> currentValues, NormevexValue nextValue, bool isStep) {
            var valuesAndStatuses = new List<NormevexValue> { nextValue };

            if (isStep && currentValues.Any() && currentValues[currentValues.Count - 1].IsNotNull() && nextValue.IsNotNull() && !IsInTolerance(currentValues[currentValues.Count - 1].TimeValue, nextValue.TimeValue)) {
                if (currentValues[currentValues.Count - 1].DataValue != nextValue.DataValue || currentValues[currentValues.Count - 1].Status != nextValue.Status) {
                    valuesAndStatuses.Insert(0, new NormevexValue(nextValue.TimeValue.AddMilliseconds(-1.0), currentValues[currentValues.Count - 1].DataValue, currentValues[currentValues.Count - 1].Status));
                }
            }

            return valuesAndStatuses;
        }

        /// <summary>
        /// Returns the next merged sample at or after queryTime, or null when both inputs are
        /// exhausted. lastValue ends as a copy of the last skipped value and supplies the status
        /// for value-only samples.
        /// </summary>
        private NormevexValue GetNextValueAndStatus(IList<NormevexValue> values, IList<NormevexValue> statuses, NormevexValue lastValue, DateTime queryTime, bool isDiscrete,
            bool isStep, ref int valueIndex, ref int statusIndex) {
            NormevexValue valueAndStatus = null;

            while ((valueIndex < values.Count) && (values[valueIndex].TimeValue < queryTime)) {
                lastValue = new NormevexValue(values[valueIndex].TimeValue, values[valueIndex].DataValue, values[valueIndex].Status);
                valueIndex++;
            }

            int index;
            // The status cursor stops on the latest status earlier than queryTime instead of
            // passing it. With status times 1, 2, 3 and 5 s, cursor 0 and queryTime 4 s, it ends
            // on index 2 (3 s).
            for (index = statusIndex + 1; (index < statuses.Count) && (statuses[index].TimeValue < queryTime); ++index) {
                statusIndex++;
            }

            // Entries not later than queryTime are clamped forward to queryTime. In the trace
            // above, the 3 s status yields a sample placed at 4 s.
            DateTime lastValueTimeTimestamp = ((valueIndex < values.Count) && (queryTime < values[valueIndex].TimeValue)) ? values[valueIndex].TimeValue : queryTime;
            DateTime lastStatusTimeTimestamp = ((statusIndex < statuses.Count) && (queryTime < statuses[statusIndex].TimeValue)) ? statuses[statusIndex].TimeValue : queryTime;

            // Discrete series time a status-driven sample by the pending value, not by the status.
            if (isDiscrete) {
                lastStatusTimeTimestamp = lastValueTimeTimestamp;
            }

            if (valueIndex < values.Count && statusIndex < statuses.Count) {
                // Within 2 ms, the two entries merge into one sample at the earlier timestamp,
                // with the value's data and the status's status, and both cursors advance.
                if (IsInTolerance(statuses[statusIndex].TimeValue, values[valueIndex].TimeValue)) { // Check timestamp tolerance
                    var nextNormevexValueTime = (values[valueIndex].TimeValue < statuses[statusIndex].TimeValue) ?
                                        values[valueIndex].TimeValue : statuses[statusIndex].TimeValue;
                    valueAndStatus = new NormevexValue(nextNormevexValueTime, values[valueIndex].DataValue, statuses[statusIndex].Status);

                    statusIndex++;
                    valueIndex++;
                }
                else if (statuses[statusIndex].TimeValue < values[valueIndex].TimeValue) {
                    // An earlier status yields the value looked up at that status's time. A later
                    // status leads to the value-only branch below, which uses the last skipped
                    // value's status or DataStatus.LastValue.
                    this.IncrementStatus(values, statuses, lastStatusTimeTimestamp, lastValue, isStep, ref statusIndex, ref valueIndex, ref valueAndStatus);
                }
                else {
                    this.IncrementValue(values, lastValueTimeTimestamp, lastValue.IsNotNull() ? lastValue.Status : (uint)DataStatus.LastValue, ref valueIndex, ref valueAndStatus);
                }
            }
            else if (valueIndex < values.Count) {
                this.IncrementValue(values, lastValueTimeTimestamp, lastValue.IsNotNull() ? lastValue.Status : (uint)DataStatus.LastValue, ref valueIndex, ref valueAndStatus);
            }
            else if (statusIndex < statuses.Count) {
                this.IncrementStatus(values, statuses, lastStatusTimeTimestamp, lastValue, isStep, ref statusIndex, ref valueIndex, ref valueAndStatus);
            }
            
            return valueAndStatus;
        }

        private void IncrementStatus(IList<NormevexValue> values, IList<NormevexValue> statuses, DateTime timestamp, NormevexValue lastValueAndStatus, bool isStep, ref int statusIndex, ref int valueIndex, ref NormevexValue nextValue) {
            // The cursor moves past the status only after the lookup, because the lookup reads
            // statuses[statusIndex].
            nextValue = GetValueAtStatusTime(values, statuses, timestamp, lastValueAndStatus, statusIndex, isStep, ref valueIndex);
            statusIndex++;
        }

        private void IncrementValue(IList<NormevexValue> values, DateTime timestamp, uint lastStatus, ref int valueIndex, ref NormevexValue nextValue) {
            nextValue = null;
            if (valueIndex < values.Count) {
                // A value earlier than timestamp is moved up to timestamp. The cursor advances
                // even when no value was available.
                var nextTime = (values[valueIndex].TimeValue >= timestamp) ? values[valueIndex].TimeValue : timestamp;
                nextValue = new NormevexValue(nextTime, values[valueIndex].DataValue, lastStatus);
            }

            valueIndex++;
        }

        public static bool IsInTolerance(DateTime t1, DateTime t2) {
            return ((Math.Abs((t1 - t2).TotalMilliseconds) <= TimestampToleranceInMilliseconds));
        }

        public static DateTime AddTimeTolerance(DateTime time1) {
            // At 10,000 ticks per millisecond, this shifts the time by 20,000 ticks (2 ms).
            return time1.AddTicks(TimestampToleranceInMilliseconds * 10000);
        }

        public static DateTime SubtractTimeTolerance(DateTime time1) {
            return time1.AddTicks(-TimestampToleranceInMilliseconds * 10000);  
        }

        /// <summary>
        /// Moves the shared value cursor to the first value not earlier than timestamp. It then
        /// builds a point at timestamp, using defaultValue as "before" and that value as "after",
        /// or returns null when neither exists.
        /// </summary>
        private NormevexValue GetValueAtTime(IList<NormevexValue> valueArray, DateTime timestamp, NormevexValue defaultValue, bool isStep, ref int valueIndex) {
            NormevexValue retValue = null;

            // Find first value after queryTime
            while ((valueIndex < valueArray.Count) && (valueArray[valueIndex].TimeValue < timestamp)) {
                valueIndex++;
            }

            NormevexValue beforeValue = defaultValue;
            NormevexValue afterValue = (valueIndex < valueArray.Count) ? valueArray[valueIndex] : null;

            if (beforeValue.IsNotNull() && afterValue.IsNotNull()) {
                // Only continuous series whose timestamp lies between the two samples are
                // interpolated, using tick counts. Otherwise the "before" sample's data and status
                // are held at timestamp.
                if (!isStep && timestamp >= beforeValue.TimeValue && timestamp <= afterValue.TimeValue) {
                    retValue = new NormevexValue(timestamp, PointInterpolater.Interpolate(beforeValue.TimeValue.Ticks, beforeValue.DataValue, afterValue.TimeValue.Ticks, afterValue.DataValue, timestamp.Ticks), beforeValue.Status);
                }
                else {
                    retValue = new NormevexValue(timestamp, beforeValue.DataValue, beforeValue.Status);
                }
            }
            else if (afterValue.IsNotNull()) {
                // With no "before" sample, the "after" sample is returned at its own time, flagged
                // DataStatus.LastValue.
                retValue = new NormevexValue(afterValue.TimeValue, afterValue.DataValue, (uint)DataStatus.LastValue);
            }
            else if (beforeValue.IsNotNull()) {
                retValue = new NormevexValue(timestamp, beforeValue.DataValue, beforeValue.Status);
            }
            return retValue;
        }

        private NormevexValue GetStatusAtTime(IList<NormevexValue> statusArray, DateTime timestamp, NormevexValue lastValue, ref int statusIndex) {
            // Skips statuses at or before timestamp. The first later status, if any, replaces
            // lastValue's status, and the data always comes from lastValue.
            while ((statusIndex < statusArray.Count) && (statusArray[statusIndex].TimeValue <= timestamp)) {
                statusIndex++;
            }

            var status = (statusIndex < statusArray.Count) ? statusArray[statusIndex] : null;

            uint newStatus = lastValue.Status;
            if (status.IsNotNull()) {
                newStatus = status.Status;
            }

            return new NormevexValue(timestamp, lastValue.DataValue, newStatus);
        }

        private NormevexValue GetValueAtStatusTime(IList<NormevexValue> values, IList<NormevexValue> statuses, DateTime timestamp, NormevexValue lastValueAndStatus, int statusIndex, bool isStep, ref int valueIndex) {
            // The lookup uses the status's own time unless that time is earlier than timestamp.
            // GetValueAtTime returns a new object, so overwriting its Status changes no input
            // entry.
            var nextTimestamp = (statusIndex < statuses.Count) && (statuses[statusIndex].TimeValue >= timestamp) ? statuses[statusIndex].TimeValue : timestamp;
            NormevexValue valueAndStatus = GetValueAtTime(values, nextTimestamp, lastValueAndStatus, isStep, ref valueIndex);
            if (valueAndStatus.IsNotNull()) {
                // Status precedence is: the status at the cursor, then lastValueAndStatus's
                // status, then DataStatus.LastValue.
                valueAndStatus.Status = (statusIndex < statuses.Count) ? statuses[statusIndex].Status : lastValueAndStatus.IsNotNull() ? lastValueAndStatus.Status : (uint)DataStatus.LastValue;
            }
            return valueAndStatus;
        }

        private NormevexValue GetStatusAtValueTime(IList<NormevexValue> values, IList<NormevexValue> statuses, DateTime timestamp, uint lastStatus, int valueIndex, ref int statusIndex) {
            // Both inputs are indexed directly, so both cursors must be in range. The current
            // status is the fallback, and the value's data replaces the result's data.
            var nextTimestamp = (values[valueIndex].TimeValue >= timestamp) ? values[valueIndex].TimeValue : timestamp;
            NormevexValue valueAndStatus = this.GetStatusAtTime(statuses, nextTimestamp, statuses[statusIndex], ref statusIndex);
            valueAndStatus.DataValue = values[valueIndex].DataValue;
            return valueAndStatus;
        }
    }
}
