namespace Normevex.CoreDisplay.DataSources
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
    using Normevex.Core;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain.CMS;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;


    /// <summary>
    /// Walks values and statuses once with forward-only indexes, so both lists and the valid time
    /// ranges are expected in ascending time order.
    /// </summary>
    public class DataAndStatusMerger
	{
		/// <summary>
		/// Two milliseconds either way counts as the same instant, so a value and a status a
		/// millisecond apart merge into one sample.
		/// </summary>
		private const int TimestampToleranceInMilliseconds = 2;

		/// <summary>
		/// Merges the values and statuses according to the data retrieval algorithm
		/// </summary>
		/// <param name="values">a list of all values for this measure</param>
		/// <param name="statuses">a list of all statuses for this measure</param>
		/// <param name="validTimeRanges">time ranges of interest</param>
		/// <param name="queryTimeRange">query time range, valid data regions exist within query time range</param>
		/// <param name="shouldExtendLastValue">true if we should extend the last value to the query end time</param>
		/// <param name="isStep">true if this measure is a step data type</param>
        /// <param name="isLastValueExtended">true if the last value is extended</param>
        /// <param name="isDiscrete">true if this measure is a discrete data type</param>
		/// <returns>the merged samples, with null separating the valid time ranges</returns>
		public IList<NormevexValue> Merge(IList<NormevexValue> values,
										IList<NormevexValue> statuses,
										IList<Range<DateTime>> validTimeRanges,
										Range<DateTime> queryTimeRange,
										bool shouldExtendLastValue,
										bool isDiscrete,
										bool isStep,
										out bool isLastValueExtended )
		{
			IList<NormevexValue> result = new List<NormevexValue>();
			isLastValueExtended = false;

            // A leading null marks a gap when the first valid range starts after the query start.
            if (validTimeRanges.Count > 0 && validTimeRanges[0].Start > queryTimeRange.Start)
            {
                result.Add(null);
            }
			// These indexes carry over between ranges and are never reset, so each sample is
			// consumed at most once across the whole merge.
			int valueIndex = 0;
			int statusIndex = 0;
			NormevexValue prevValue = null;

			for (int i = 0; i < validTimeRanges.Count; i++)
			{
				// if query starts after valid data start, use start time of query
				// but add tolerance so the start data point is in the range
				DateTime queryStart = queryTimeRange.Start < validTimeRanges[i].Start ? SubtractTimeTolerance(validTimeRanges[i].Start) :
																					SubtractTimeTolerance(queryTimeRange.Start);

				// if query end data is past valid data region, use valid data end
				// but add tolerance so the end data point is in the range
				DateTime queryEnd = queryTimeRange.End < validTimeRanges[i].End ? AddTimeTolerance(queryTimeRange.End) :
																				AddTimeTolerance(validTimeRanges[i].End);
				// Each range is widened by the tolerance on both ends. For example, a range of
				// 10:00:00.000 to 10:05:00.000 becomes 09:59:59.998 to 10:05:00.002.
				Range<DateTime> currentValidTimeRange = new Range<DateTime>(queryStart, queryEnd);

				int lastIndex = valueIndex;

				NormevexValue nextValue;

				// The sample that ended the previous range's loop was already consumed from the
				// lists, so it is reused unless it falls before this range.
				if (prevValue != null && prevValue.TimeValue >= queryStart)
				{
					nextValue = prevValue;
				}
				else
				{
					nextValue = GetNextValueAndStatus(values, statuses, null, queryStart, isDiscrete, isStep, ref valueIndex, ref statusIndex);
				}

				if (nextValue != null && nextValue.TimeValue <= queryEnd)
				{
                    // The first range and discrete measures get no synthesized start sample. Later
                    // ranges get one at the range start so the series resumes at the boundary.
                    if (!IsInTolerance(queryStart, nextValue.TimeValue) && i != 0 && !isDiscrete)
					{
						// if query start time is different to data start time, starting sample should be added
						// at query start time using the last value for this point and the first point after 
						// addedSampleTime
                        NormevexValue sampleAtQueryStart = GetValueAtTime(values, currentValidTimeRange.Start, nextValue, isStep, ref valueIndex);

						if (sampleAtQueryStart != null)
						{
                            result.Add(sampleAtQueryStart);
						}

                        
					}

					// For discrete measures a sample is only written when the value index moved,
					// so a status-only change adds no point.
					if (!isDiscrete || lastIndex != valueIndex)
					{

                        // Append's result is discarded, so this call does not add the samples to
                        // the list.
                        result.Append(AddNextSample(result, nextValue, isStep));
                    }

					lastIndex = valueIndex;

					nextValue = GetNextValueAndStatus(values, statuses, nextValue, nextValue.TimeValue,
													  isDiscrete, isStep, ref valueIndex, ref statusIndex);

					while (nextValue != null && nextValue.TimeValue <= queryEnd)
					{
						if (!isDiscrete || lastIndex != valueIndex)
						{
                            // Skips a sample that repeats the last entry's local time and value.
                            if (result.Count == 0 || result[result.Count - 1] == null || result[result.Count - 1].TimeValue != nextValue.TimeValue.ToLocalTime()
|| result[result.Count - 1].DataValue != nextValue.DataValue)
                            {
                                result.Append(AddNextSample(result, nextValue, isStep));
                            }
						}

						lastIndex = valueIndex;

                        nextValue = GetNextValueAndStatus(values, statuses, nextValue, nextValue.TimeValue,
                                                              isDiscrete, isStep, ref valueIndex, ref statusIndex);
					}
				}

				// Extension and the gap marker only apply when the range produced samples and did
				// not already end on a gap.
				if (result.Count == 0 || result[result.Count-1] != null)
				{
					if (shouldExtendLastValue && !isDiscrete && result.Count > 0 && i <= validTimeRanges.Count - 1 && result[result.Count - 1] != null && !IsInTolerance(result[result.Count - 1].TimeValue, queryEnd))
					{
						DateTime now = DateTime.Now;
						// The extension stops at the current time, so a range ending in the future
						// is never drawn past now.
						DateTime endForQuery = currentValidTimeRange.End < now ? currentValidTimeRange.End : now;
						NormevexValue endSample = GetValueAtTime(values, endForQuery, result[result.Count - 1], isStep, ref valueIndex);
						if (result.Count > 0 && result[result.Count - 1] != null && endSample != null)
						{
							if (result[result.Count - 1].TimeValue != endSample.TimeValue.ToLocalTime())
							{
                                result.Append(AddNextSample(result, endSample, isStep));
							}
						}

						// The flag is only reported for the final range.
						if (i == validTimeRanges.Count - 1)
						{
							isLastValueExtended = true;
						}
					}

					// A null separates ranges. None is added after the last range, so the result
					// never ends with a gap marker from this step.
					if (i < validTimeRanges.Count - 1)
					{
						result.Add(null);
					}
				}
				prevValue = nextValue;
			}
			return result;
		}
		/// <summary>
		/// Returns the sample, plus for step measures a hold sample just before it when the value
		/// or status changes.
		/// </summary>
		private IList<NormevexValue> AddNextSample(IList<NormevexValue> currentValues, NormevexValue nextValue, bool isStep)
		{
			IList<NormevexValue> result = new List<NormevexValue> { nextValue };

			if (isStep)
			{
				// if the step sample would overlap with a previous sample add another sample
				// exactly one millisecond before the current value
				// (this is what the previous pi software wrote out)
				if (currentValues.Any(x => x != null) && currentValues[currentValues.Count - 1] != null && nextValue != null && !IsInTolerance(currentValues[currentValues.Count - 1].TimeValue, nextValue.TimeValue))
				{
					if (currentValues[currentValues.Count-1].DataValue != nextValue.DataValue || currentValues[currentValues.Count - 1].Status != nextValue.Status)
					{
						// The hold sample sits 1 ms before the new one and carries the old value
						// and status. For example, a change at 12:00:00.500 gets a hold at
						// 12:00:00.499, which draws a vertical step.
						result.Insert(0, new NormevexValue(nextValue.TimeValue.AddMilliseconds(-1), currentValues[currentValues.Count - 1].DataValue, currentValues[currentValues.Count - 1].Status));
					}
				}
			}

			return result;
		}

		private NormevexValue GetNextValueAndStatus(IList<NormevexValue> values, 
												  IList<NormevexValue> statuses, 
												  NormevexValue lastValue, 
												  DateTime queryTime, 
												  bool isDiscrete, 
												  bool isStep, 
												  ref int valueIndex, 
												  ref int statusIndex)
		{
			

			// advance indexes while values / statuses are less than start time
			while (valueIndex < values.Count && values[valueIndex].TimeValue < queryTime)
			{
				lastValue = new NormevexValue(values[valueIndex].TimeValue, values[valueIndex].DataValue, values[valueIndex].Status);
				valueIndex++;
			}
			
			// The status index stops on the last status before the query time, so the status in
			// force at that time stays current.
			int statusIndexPeek = statusIndex +1;

			while (statusIndexPeek < statuses.Count && statuses[statusIndexPeek].TimeValue < queryTime)
			{
				statusIndex++;
				statusIndexPeek = statusIndex + 1;
			}

			// The sample time never goes earlier than the query time.
			DateTime timestamp = valueIndex < values.Count && queryTime < values[valueIndex].TimeValue ? values[valueIndex].TimeValue : queryTime;
			DateTime statusTimestamp = statusIndex < statuses.Count && queryTime < statuses[statusIndex].TimeValue ? statuses[statusIndex].TimeValue : queryTime;

			if (isDiscrete)
			{
				// Discrete measures take the status timestamp from the value, so both fall on the
				// same point.
				statusTimestamp = timestamp;
			}

			NormevexValue nextValue = null;
			
			if (valueIndex < values.Count && statusIndex < statuses.Count)
			{
				// if value and status are at roughly the same time, add a sample with this time
				if (IsInTolerance(statuses[statusIndex].TimeValue, values[valueIndex].TimeValue))
				{
					// When a value and a status coincide, the earlier of the two times is used and
					// both indexes advance.
					nextValue = new NormevexValue((values[valueIndex].TimeValue < statuses[statusIndex].TimeValue ? values[valueIndex].TimeValue : statuses[statusIndex].TimeValue),
												values[valueIndex].DataValue, statuses[statusIndex].Status);

					statusIndex++;
					valueIndex++;
				}
				else if (statuses[statusIndex].TimeValue < values[valueIndex].TimeValue)
				{
					// else if status is earlier than the next value, get the value corresponding to this status and
					// increment to next status
                    IncrementStatus(values, statuses, statusTimestamp, lastValue, isStep, ref statusIndex, ref valueIndex, out nextValue);
				}
				else
				{
					// otherwise, get the next value and use previous status (always bad status)
					IncrementValue(values, timestamp, lastValue != null ? lastValue.Status : (uint)NormevexStatus.OldData, ref valueIndex, out nextValue);
				}
			}
			else if (valueIndex < values.Count)
			{
				// IncrementValue with last known status
				IncrementValue(values, timestamp, lastValue != null ? lastValue.Status : (uint)NormevexStatus.OldData, ref valueIndex, out nextValue);
			}
			else if (statusIndex < statuses.Count)
			{
                IncrementStatus(values, statuses, statusTimestamp, lastValue, isStep, ref statusIndex, ref valueIndex, out nextValue);	
			}
			return nextValue;
		}

        /// <summary>
        /// Called when the next available data point is a status. Finds the new value then increments the status index.
        /// </summary>
        private void IncrementStatus(IList<NormevexValue> values, 
                                     IList<NormevexValue> statuses,
                                     DateTime timestamp, 
                                     NormevexValue lastValueAndStatus,
                                     bool isStep, 
                                     ref int statusIndex, 
                                     ref int valueIndex,
                                     out NormevexValue nextValue)
        {
            // The status index advances even when no value could be found for the status.
            nextValue = GetValueAtStatusTime(values, statuses, timestamp, lastValueAndStatus, statusIndex, isStep, ref valueIndex);
            statusIndex++;
        }

        /// <summary>
        /// Called when the next available data point is a value. Finds that value then increments the value index.
        /// </summary>
        private void IncrementValue(IList<NormevexValue> values, DateTime timestamp, uint lastStatus, ref int valueIndex, out NormevexValue nextValue)
        {
            nextValue = null;
            if (valueIndex < values.Count)
            {
                // use the later of the sample time and the given timestamp
                var timestampValue = values[valueIndex].TimeValue >= timestamp ? values[valueIndex].TimeValue : timestamp;
                nextValue = new NormevexValue(timestampValue, values[valueIndex].DataValue, lastStatus);
            }
            // The index advances even when nothing was read, so callers can see it move past the
            // end of the list.
            valueIndex++;

        }

        /// <summary>
        /// returns true if t1 and t2 are within TimestampToleranceInMilliseconds of each other
        /// </summary>
        /// <param name="t1">first time</param>
        /// <param name="t2">second time</param>
        /// <returns>true if t1 and t2 are in tolerance</returns>
        public static bool IsInTolerance(DateTime t1, DateTime t2)
		{
			// The bound is inclusive, so exactly 2 ms apart still matches.
			return Math.Abs(((t1- t2)).TotalMilliseconds) <= TimestampToleranceInMilliseconds;
		}

		/// <summary>
		/// Adds the tolerance time to the given time and returns it
		/// </summary>
		/// <param name="time1">original time</param>
		/// <returns>time with added tolerance</returns>
		public static DateTime AddTimeTolerance(DateTime time1)
		{
			// Tick arithmetic: 2 ms is 20,000 ticks.
			return time1.AddTicks(TimestampToleranceInMilliseconds * (long)TimeSpan.TicksPerMillisecond);
		}

		/// <summary>
		/// Subtracts the tolerance time from the given time and returns it
		/// </summary>
		/// <param name="time1">original time</param>
		/// <returns>time with subtracted tolerance</returns>
		public static DateTime SubtractTimeTolerance(DateTime time1)
		{
			return time1.AddTicks(-TimestampToleranceInMilliseconds * (long)TimeSpan.TicksPerMillisecond);
		}

		/// <summary>
		/// Returns the value at time, interpolating accordingly.
		/// </summary>
		/// <param name="defaultValue">previous value, used when no later sample allows interpolation</param>
		/// <param name="valueIndex">index of the current value</param>
		/// <returns>the value at the given time, or null if none is available</returns>
		private NormevexValue GetValueAtTime(IList<NormevexValue> valueArray, 
                                           DateTime timestamp, 
                                           NormevexValue defaultValue, 
                                           bool isStep, 
                                           ref int valueIndex)
		{
			// skip past any samples before the timestamp
			while (valueIndex < valueArray.Count && valueArray[valueIndex].TimeValue < timestamp)
			{
				// This moves the shared index forward, so later reads in Merge start from here.
				valueIndex++;
			}

			NormevexValue previous = defaultValue;
			NormevexValue current = valueIndex < valueArray.Count ? valueArray[valueIndex] : null;
	
			NormevexValue retVal = null;

			
			// if prev and current both valid, interpolate between them
			if (previous != null && current != null)
			{
				if (!isStep && timestamp >= previous.TimeValue && timestamp <= current.TimeValue)
				{
					// Linear interpolation on ticks. The result keeps the previous sample's
					// status.
					retVal = new NormevexValue(timestamp, PointInterpolater.Interpolate(previous.TimeValue.Ticks, previous.DataValue, current.TimeValue.Ticks, current.DataValue, timestamp.Ticks), previous.Status);
				}
				else
				{
					// otherwise hold the previous value
					retVal = new NormevexValue(timestamp, previous.DataValue, previous.Status);
				}
			}
			// otherwise, if not, current is the only thing valid -- use that value
			else if (current != null)
			{
				// With no earlier value, the next sample keeps its own time rather than the
				// requested time, and is marked old data.
				retVal = new NormevexValue(current.TimeValue, current.DataValue, (uint)NormevexStatus.OldData);
			}
			else if (previous != null)
			{
				// current is not valid, but previous is. use previous
				retVal = new NormevexValue(timestamp, previous.DataValue, previous.Status);
			}
			// left both of them are null, return null

			return retVal;
		}

        private NormevexValue GetValueAtStatusTime(IList<NormevexValue> values,
                                                 IList<NormevexValue> statuses,
                                                 DateTime timestamp, 
                                                 NormevexValue lastValueAndStatus, 
                                                 int statusIndex, 
                                                 bool isStep, 
                                                 ref int valueIndex)
        {
            // The value is looked up at the status time when the status is not earlier than the
            // given timestamp.
            DateTime timestampAfterStatus = statusIndex < statuses.Count && statuses[statusIndex].TimeValue >= timestamp ? statuses[statusIndex].TimeValue : timestamp;
            NormevexValue value = GetValueAtTime(values, timestampAfterStatus, lastValueAndStatus, isStep, ref valueIndex);

            if (value != null)
            {
                // The status comes from the current status entry. Otherwise it is the last known
                // status, or old data when there is none.
                value.Status = statusIndex < statuses.Count ? statuses[statusIndex].Status : lastValueAndStatus != null ? lastValueAndStatus.Status : (uint)NormevexStatus.OldData;
            }

            return value;
        }
	}
}
