/*
 * Pairs user waveforms with reference waveforms taken from the series related to a trace,
 * subtracts the reference from the user data point by point, and writes the compensated samples
 * back to the trace. Convert is the entry point: it collects the related and speed series,
 * MatchUpSeriesForCompensations pairs them through the overridable GetCompensationParticipants,
 * checks each pair with CanCompensate and slices the user data into reference-length chunks, and
 * AttemptCompensation runs Compensate on them. CanCompensate also adds and removes error tags on
 * the trace, so the trace's errors reflect the latest attempt. A separate static overload
 * subtracts reference DataSamples from user DataSamples in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Setpoint.Core;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Base class handling the general compensation configuration and processing
    /// </summary>
    public class CompensationConverter : IDataConverter
    {
        /// <summary>
        /// When true, each pair is compensated on its own and stored in the trace's DataSamplesMap
        /// under the reference's relationship type, instead of all pairs going into one NextSamples
        /// list.
        /// </summary>
        private readonly bool multipleWaveformSources;
        /// <summary>
        /// Passed to the per-pair Compensate; when true, IsPhaseTrigger is cleared on every output
        /// sample after compensation.
        /// </summary>
        private readonly bool removeIsPhaseTriggerTags;

        /// <summary>
        /// Relationship types tried in this order by GetCompensationParticipants, which yields at
        /// most one pair per type.
        /// </summary>
        private static readonly List<Guid> ReferenceTypes = new List<Guid>
        {
            DataReference.HasTimebaseWaveformA,
            DataReference.HasTimebaseWaveformB,
            DataReference.HasTimebaseWaveform,
            DataReference.HasManyWaveforms,
            DataReference.HasSpectralWaveform,
            DataReference.HasRawSpectralWaveformA,
            DataReference.HasRawSpectralWaveformB,
            DataReference.HasSpectralWaveformA,
            DataReference.HasSpectralWaveformB,
            DataReference.HasRecipTimebaseWaveform
        };

        public CompensationConverter(bool removeIsPhaseTriggerTags, bool multipleWaveformSources = false)
        {
            this.removeIsPhaseTriggerTags = removeIsPhaseTriggerTags;
            this.multipleWaveformSources = multipleWaveformSources;
        }

        /// <summary>
        /// Nothing is compensated when the trace has no related series. The speed series may be
        /// null, in which case Compensate derives speed from the phase trigger marks of the user
        /// data.
        /// </summary>
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var relevantSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            var speedSeries = DataConverterHelpers.FindSpeed(trace, relevantSeries);

            if (relevantSeries != null && relevantSeries.Count > 0)
            {
                var compensations = MatchUpSeriesForCompensations(relevantSeries, trace);
                AttemptCompensation(compensations, trace, speedSeries);
            }
        }

        /// <summary>
        /// Each user series is sliced into reference-length chunks that all share the same
        /// reference. Example: 3000 user points against 1000 reference points gives 3 chunks,
        /// covering points 0-999, 1000-1999 and 2000-2999. CanCompensate runs first and rejects
        /// empty references and lengths that don't divide evenly, so the integer division never
        /// loses points.
        /// </summary>
        private List<Tuple<TimeSeriesData, TimeSeriesData>> MatchUpSeriesForCompensations(IList<TimeSeriesData> relevantSeries, Trace trace)
        {
            var compensations = new List<Tuple<TimeSeriesData, TimeSeriesData>>();
            var pairedWaveforms = GetCompensationParticipants(relevantSeries);

            // The trace gets a no-compensation error here; CanCompensate removes it again once it
            // inspects a pair where both series have point lists.
            if (pairedWaveforms.IsNullOrEmpty())
            {
                trace.AppendError(Strings.NoCompensation + " " + trace.NameId);
            }

            foreach (var wavformPair in pairedWaveforms)
            {
                var userData = wavformPair.Item1;
                var refData = wavformPair.Item2;

                if (CanCompensate(new Tuple<TimeSeriesData, TimeSeriesData>(userData, refData).ToSingleElementList(), trace))
                {
                    int iterations = userData.Points.Count / refData.Points.Count;
                    var offset = 0;
                    iterations.Times(i =>
                    {
                        // The cast requires the user Points to be a List<NormevexValue>.
                        var points = ((List<NormevexValue>)userData.Points).GetRange(offset, refData.Points.Count);
                        offset += refData.Points.Count;
                        // The chunk gets a new TimeSeriesData stamped with the current UTC time
                        // and an empty cache id; downstream code only reads its points.
                        compensations.Add(new Tuple<TimeSeriesData, TimeSeriesData>(CreateTimeSeriesData(points), refData));
                    });
                }
            }
            return compensations;
        }

        /// <summary>
        /// Can compensate is here to add conditions where compensation should not be performed
        /// </summary>
        /// <param name="waveforms"></param>
        /// <param name="trace"></param>
        /// <returns></returns>
        private static bool CanCompensate(IList<Tuple<TimeSeriesData, TimeSeriesData>> waveforms, Trace trace)
        {
            //we want to be able to add error tags to traces if we are not compensating against reference data,
            //so only bail out if there is reference data available 

            var result = false;

            // Only pairs where both series and both point lists are non-null are inspected; if
            // none qualify, the result stays false and no error tags change.
            foreach (var userRef in waveforms.Where(userRef => userRef.Item1 != null && userRef.Item2 != null && userRef.Item1.Points != null && userRef.Item2.Points != null))
            {
                result = true;
                // Tags from an earlier attempt are cleared first, so only the outcome of this pair
                // remains on the trace.
                trace.RemoveError(Strings.NoCompensation + " " + trace.NameId);
                trace.RemoveError(Strings.CompensationSameData);
                trace.RemoveError(Strings.CompensationSameOverlay);
                trace.RemoveError(Strings.UnequalWaveformLength);

                // An empty reference also clears the trace's data and dot samples, so no stale
                // curve stays drawn.
                if (userRef.Item2.Points.Count == 0)
                {
                    result = false;
                    trace.AppendError(Strings.NoCompensation + " " + trace.NameId);
                    trace.DataSamples.Clear();
                    trace.DotSamples.Clear();
                    break;
                }

                // An equal dynamic timestamp means the user and the reference are the same data;
                // traces whose name ends with "Overlay" get their own message. The result is still
                // true on this path, so the pair is compensated and the tag stays attached.
                if (userRef.Item1.TimeSeriesDynamicTimestamp == userRef.Item2.TimeSeriesDynamicTimestamp)
                {
                    if (trace.NameId.EndsWith("Overlay"))
                    {
                        trace.AppendError(Strings.CompensationSameOverlay);
                        break;
                    }
                    trace.AppendError(Strings.CompensationSameData);
                    break;
                }

                // The user length must be a whole multiple of the reference length: 2048 against
                // 1024 passes, 2000 against 1024 fails.
                if (userRef.Item1.Points.Count % userRef.Item2.Points.Count != 0)
                {
                    result = false;
                    trace.AppendError(Strings.UnequalWaveformLength);
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Does nothing for an empty list. Afterwards it sets the trace's time range from the
        /// compensated samples.
        /// </summary>
        private void AttemptCompensation(List<Tuple<TimeSeriesData, TimeSeriesData>> compensations, Trace trace, IList<NormevexValue> speedSeries)
        {
            if (compensations.Count > 0)
            {
                if (multipleWaveformSources)
                {
                    foreach (var item in compensations)
                    {
                        // In this mode every chunk gets its own speed lookup, because Compensate
                        // reads the speed from the first pair of the list it is given.
                        trace.DataSamplesMap.AddKeyValue(item.Item2.RelationshipTypeID, Compensate(new List<Tuple<TimeSeriesData, TimeSeriesData>> { item }, speedSeries));
                    }
                }
                else
                    trace.NextSamples = Compensate(compensations, speedSeries);

                // Used to set the tscursor to a more approperiate time, when there is an issue with the first compensation.
                if (trace.NextSamples != null && trace.NextSamples.Count > 0)
                    trace.TimeSeriesRange = Range<DateTime>.Create(trace.NextSamples.First().DateTime, trace.NextSamples.Last().DateTime);
                else if (trace.DataSamplesMap != null)
                {
                    // When NextSamples is empty, the time range is taken from the first non-empty
                    // sample list in the map.
                    foreach (var dataSamples in trace.DataSamplesMap.Values)
                    {
                        if (dataSamples.Any())
                        {
                            trace.TimeSeriesRange = Range<DateTime>.Create(dataSamples.First().DateTime, dataSamples.Last().DateTime);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes in a list of user and reference waveforms, does the compensation and returns a list of compensated dataSamples
        /// </summary>
        /// <param name="compensations"></param>
        /// <returns></returns>
        private List<DataSample> Compensate(List<Tuple<TimeSeriesData, TimeSeriesData>> compensations, IList<NormevexValue> speedSeries)
        {
            List<DataSample> result = new List<DataSample>();

            // An empty list returns null instead of an empty list. AttemptCompensation only calls
            // this with at least one pair.
            var firstCompensationPair = compensations.FirstOrDefault();
            if (firstCompensationPair == null)
            {
                return null;
            }
            double speed;
            uint speedStatus = 0;
            if (speedSeries == null)
            {
                // Without a speed series, speed comes from the phase trigger marks of the first
                // user series, and speed status stays 0.
                speed = DataConverterHelpers.CalculateSpeedBasedOnPTMarks(firstCompensationPair.Item1);
            }
            else
            {
                IFileTimeHelper fileTimeHelper = new MediaFileTimeIdAdapter();
                // The speed series is wrapped as a single trend and compressed, so FindSample can
                // look up the value nearest in time.
                var trendList = new FastTrendList(new List<IFastTrend>() { FastTrendData.Create(Guid.Empty, speedSeries) });
                FastTrendList fastTrendList = new FastTrendList(trendList.Compress(fileTimeHelper));

                IList<NormevexValue> xValues = firstCompensationPair.Item1.Points;
                // The lookup uses the time of the last user point, with the limit 3600 passed as
                // is.
                var speedSample = fastTrendList.FindSample(xValues.Last().TimeValue, 3600);

                // If no sample is found, speed falls back to the phase trigger calculation and the
                // status to 0.
                speed = speedSample?.DataValue ?? DataConverterHelpers.CalculateSpeedBasedOnPTMarks(firstCompensationPair.Item1);
                speedStatus = speedSample?.Status ?? 0u;
            }
            // One speed and status, taken from the first pair, are used for every pair; pairs
            // whose user series is null add nothing.
            foreach (var waveforms in compensations)
            {
                if (waveforms.Item1 != null)
                {
                    result.AddRange(Compensate(speed, speedStatus, waveforms.Item2, waveforms.Item1, removeIsPhaseTriggerTags));
                }
            }
            return result;
        }

        /// <summary>
        /// Special case alternative overload for (CCB) Compressor Cursor Bands
        /// </summary>
        /// <param name="reference"></param>
        /// <param name="user"></param>
        public static void Compensate(List<DataSample> reference, List<DataSample> user)
        {
            // A null or empty reference leaves the user samples unchanged.
            if (reference == null || reference.Count == 0)
            {
                return;
            }

            // Both lists must start with a phase trigger. Otherwise the method logs an error and
            // leaves the user samples unchanged.
            if (!reference[0].IsPhaseTrigger || !user[0].IsPhaseTrigger)
            {
                "Error in CompensationConverterBase. Reference and or user data is not phase trigger aligned.".AtError();
                return;
            }
            // Only data points are subtracted; the subtraction changes these DataSample objects
            // directly, and they are the same objects held in the user list.
            var userSamples = user.Where(i => i.IsDataPoint()).ToList();

            var referenceSamples = reference.Where(r => r.IsDataPoint()).ToList();
            if (userSamples.Count() > referenceSamples.Count())
            {
                var numberToPull = userSamples.Count() - referenceSamples.Count();

                var leadingReferenceSamples = new List<DataSample>(referenceSamples.Take(numberToPull));
                referenceSamples.Append(leadingReferenceSamples);
            }

            // Indexing wraps around the reference, so it may be shorter than the user data.
            for (var i = 0; i < userSamples.Count; i++)
            {
                // Example: 5 user points against 3 reference points subtracts reference 0, 1, 2,
                // 0, 1 in turn.
                userSamples[i].Double -= referenceSamples[i % referenceSamples.Count].Double;
            }
        }

        /// <summary>
        /// Walks the user points while keeping a running index into the reference. User phase
        /// triggers resync that index to the reference's next phase trigger, and waveform ends
        /// reset it to 0. Points with no reference match are passed through without subtraction.
        /// The user must have at least one point, because the first point's time is read before the
        /// loop.
        /// </summary>
        public static List<DataSample> Compensate(double speed, uint speedStatus, TimeSeriesData reference, TimeSeriesData user, bool removeIsPhaseTriggerTags)
        {
            if (user == null)
            {
                return new List<DataSample>();
            }

            var samples = new List<DataSample>(user.Points.Count);
            // Counts the subtracted samples that don't follow a phase trigger; each sample stores
            // the count reached before it.
            Int32 frequency = 0;

            int refIndex = 0;
            var userFirst = user.Points[0];
            bool skipAdd = false;

            for (int i = 0; i < user.Points.Count; i++)
            {
                var userValue = user.Points[i];

                if (userValue.IsWaveformEnd)
                {
                    // When segmented compensation is concatenated waveformse are ended then it resets the indexes
                    refIndex = 0;
                }
                else if (userValue.IsPhaseTrigger)
                {
                    // Synchronized using PT tags. Finds its match in the reference data
                    while (reference != null && refIndex < reference.Points.Count)
                    {
                        // Scans forward to the next reference phase trigger. If there is none,
                        // refIndex reaches the end, and the following user points pass through
                        // unsubtracted until the index resets.
                        var refValue = reference.Points[refIndex];
                        if (refValue.IsPhaseTrigger)
                            break;

                        refIndex++;
                    }

                    // Since we used a PT to sync, we need to skip the next "normal" value since that's the one which would have been PT'ed otherwise
                    refIndex++;
                    // The user phase trigger point itself is not output. skipAdd marks the next
                    // subtracted sample as a phase trigger with Size 6 and keeps it out of the
                    // frequency count.
                    skipAdd = true;
                    continue;
                }
                else
                {
                    // While the reference sits on a phase trigger and the user point is an
                    // ordinary one, the user point is dropped and refIndex doesn't move. The next
                    // user phase trigger moves refIndex past it.
                    if (reference != null && reference.Points.Count > refIndex && reference.Points[refIndex].IsPhaseTrigger)
                        continue;
                }

                // return the normal un-subtracted response since we can't find the data in the reference because the superframe boundary growth and offsets, or its an invalid or a waveform start or end
                if (reference == null || reference.Points.Count == 0 || refIndex >= reference.Points.Count || userValue.IsWaveformEnd || userValue.IsWaveformStart)
                {
                    // Here we should not add to the frequency counter
                    samples.Add(new DataSample(userValue.TimeValue, userValue.DataValue)
                    {
                        Status = userValue.Status,
                        Speed = speed,
                        SpeedStatus = speedStatus,
                        IsPhaseTrigger = userValue.IsPhaseTrigger,
                        IsWaveformEnd = userValue.IsWaveformEnd,
                        IsWaveformStart = userValue.IsWaveformStart
                    });
                    // After a pass-through, alignment restarts at reference point 0. For example,
                    // a user waveform start marker is output as is, and the next user point is
                    // compared with reference point 0.
                    refIndex = 0;
                    continue;
                }

                var referenceValue = reference.Points[refIndex];

                // Reference start and end markers produce no output, but refIndex still advances
                // past them, so the matching user point is dropped.
                if (!referenceValue.IsWaveformStart && !referenceValue.IsWaveformEnd)
                {
                    // Both statuses are combined with a bitwise OR, so flags from either side are
                    // kept.
                    var sampleDataValue = userValue.DataValue - referenceValue.DataValue;

                    //The skipadd and ref.isphasetriggercheck is for USEQ, where the phasetrigger is at position zero in the reference data and every other sample in the user, otherwise there is an offset
                    samples.Add(new DataSample(userValue.TimeValue, sampleDataValue)
                    {
                        Status = userValue.Status | referenceValue.Status,
                        Speed = speed,
                        SpeedStatus = speedStatus,
                        Size = skipAdd ? 6 : 0,
                        IsPhaseTrigger = skipAdd,
                        IsWaveformEnd = userValue.IsWaveformEnd,
                        IsWaveformStart = userValue.IsWaveformStart,
                        TimeOffset = (userValue.TimeValue - userFirst.TimeValue).TotalSeconds,
                        Frequency = frequency
                    });

                    if (!skipAdd)
                        frequency++;
                }

                // skipAdd is cleared after one reference step, even when that step produced no
                // sample, so the phase trigger flag only affects the sample that comes right after
                // the trigger.
                skipAdd = false;
                refIndex++;
            }

            // Clearing happens after the loop, so the phase trigger handling above still works
            // during compensation.
            if (removeIsPhaseTriggerTags)
                samples.Each(s => s.IsPhaseTrigger = false);

            return samples;
        }

        /// <summary>
        /// Only the points are used; the range and timestamp are the current UTC time and have no
        /// meaning for compensation.
        /// </summary>
        private TimeSeriesData CreateTimeSeriesData(List<NormevexValue> points)
        {
            DateTime dateTime = DateTime.UtcNow;
            return new TimeSeriesData(CacheId.Empty, Range<DateTime>.Create(dateTime, dateTime), dateTime) { Points = points };
        }

        /// <summary>
        /// Will return pairs of user waveform with reference waveform.
        /// NOTE: it's this method that determines which waveforms should be compensated against each other.
        /// </summary>
        /// <param name="relevantSeries"></param>
        /// <returns></returns>
        protected virtual IList<Tuple<TimeSeriesData, TimeSeriesData>> GetCompensationParticipants(IList<TimeSeriesData> relevantSeries)
        {
            // For each relationship type, the reference series comes from source A and the user
            // series from source B or the external source. Each lookup runs only when its
            // activation flag is true.
            var compensationParticipants = new List<Tuple<TimeSeriesData, TimeSeriesData>>();

            bool isReferenceDataActivatedA = DataConverterHelpers.IsReferenceDataActivated(TimeSources.A);
            bool isReferenceDataActivatedB = DataConverterHelpers.IsReferenceDataActivated(TimeSources.A);
            bool isReferenceDataActivatedExternal = DataConverterHelpers.IsReferenceDataActivated(TimeSources.A);

            foreach (var refereceType in ReferenceTypes)
            {
                TimeSeriesData referenceSeriesData = isReferenceDataActivatedA ? relevantSeries.GetSpecificSeries(refereceType, TimeSources.A) : null;

                // Find data signals matching the currently evaluated reference
                TimeSeriesData dataSeriesData = isReferenceDataActivatedB ? relevantSeries.GetSpecificSeries(refereceType, TimeSources.B) : null;
                
                TimeSeriesData dataSeriesDataExternal = isReferenceDataActivatedExternal ? relevantSeries.GetSpecificSeries(refereceType, TimeSources.Ext) : null;

                // When both exist, B is used as the user series rather than the external source;
                // without both a user and a reference series, that type adds no pair.
                var userSeries = dataSeriesData ?? dataSeriesDataExternal;
                if (userSeries != null && referenceSeriesData != null)
                {
                    string.Format("{0} compensated using {1}", userSeries, referenceSeriesData).AtDebug();
                    compensationParticipants.Add(new Tuple<TimeSeriesData, TimeSeriesData>(userSeries, referenceSeriesData));
                    continue;
                }
            }

            return compensationParticipants;
        }
    }
}
