using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    public class CompensationConverter : IDataConverter
    {
        /// <summary>
        /// Selects whether results are kept per reference relationship type or merged into the
        /// single sample list.
        /// </summary>
        private bool multipleWaveformSources;

        /// <summary>
        /// This constructor allow for us to declare wether this compensation was originally within a per-waveform model,
        /// or if it is within a single-waveform model. This is legacy support originally added as a hack.
        /// </summary>
        /// <param name="multipleWaveformSources"></param>
        public CompensationConverter(bool multipleWaveformSources = false)
        {
            this.multipleWaveformSources = multipleWaveformSources;
        }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // get relevant series
            var relevant_series = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

            // get speed
            var speedSeries = DataConverterHelpers.FindSpeed(trace, relevant_series);

            if (relevant_series.IsNotNull() && relevant_series.Count > 0)
            {
                var compensations = MatchUpSeriesForCompensations(relevant_series, trace);  // waveform reference pairs
                AttemptCompensation(compensations, trace, speedSeries);
            }
        }

        private List<Tuple<TimeSeriesData, TimeSeriesData>> MatchUpSeriesForCompensations(IList<TimeSeriesData> relevant_series, Trace trace)
        {
            var compensations = new List<Tuple<TimeSeriesData, TimeSeriesData>>();

            // find matches of userdata to reference data
            foreach (var waveforms in GetCompensationParticipants(relevant_series))
            {
                TimeSeriesData userData = waveforms.Item1;
                TimeSeriesData refData = waveforms.Item2;

                var participants_list = new List<Tuple<TimeSeriesData, TimeSeriesData>>();
                participants_list.Add(Tuple.Create(userData, refData));

                if (CanCompensate(participants_list, trace)) {
                    // NOTE: THIS PART IS NOT YET CONSIDERED MULTI-WAVEFORM SAFE YET

                    var divider = userData.Points.Count / refData.Points.Count;
                    int offset = 0; // used to offset the beginning of the reference waveform so we transform the correct part of the user waveform
                    divider.Times(i =>
                    {
                        // get part of data
                        var userData_part = ((List<NormevexValue>) userData.Points).GetRange(offset, refData.Points.Count);
                        offset += refData.Points.Count;

                        // get new ts data
                        var newTsData = CreateTimeSeriesData(userData_part);
                        compensations.Add(Tuple.Create(newTsData, refData));
                    });
                }
            }

            return compensations;
        }

        private bool CanCompensate(List<Tuple<TimeSeriesData, TimeSeriesData>> waveforms, Trace trace)
        {
            var result = false;

            // Only pairs with both series and both point lists present are checked. The result
            // reflects the last checked pair, and it stays false when none qualify.
            foreach (var user_ref in waveforms.Where(user_ref => user_ref.Item1 != null && user_ref.Item2 != null && user_ref.Item1.Points != null && user_ref.Item2.Points != null))
            {
                // reset error text if applicable.
                result = true;
                // The error is cleared first so that a previously failed trace recovers once its
                // data becomes valid.
                trace.RemoveError("NoCompensation".Translate() + " " + trace.NameId);

                // waveform audit, stop further compensation attempts if we learn that it won't work
                if (user_ref.Item2.Points.Count == 0 || user_ref.Item1.TimeSeriesDynamicTimestamp == user_ref.Item2.TimeSeriesDynamicTimestamp)
                {
                    result = false;
                    trace.AppendError("NoCompensation".Translate() + " " + trace.NameId);
                    break;
                }

                // The user length must be a whole multiple of the reference length so that it can
                // be cut into reference-sized slices.
                if (user_ref.Item1.Points.Count % user_ref.Item2.Points.Count != 0)
                {
                    result = false;
                    trace.AppendError("UnequalWaveformLength".Translate());
                    break;
                }
            }

            return result;
        }

        private void AttemptCompensation(List<Tuple<TimeSeriesData, TimeSeriesData>> compensations, Trace trace, IList<NormevexValue> speedSeries)
        {
            // attempt compensation
            if (compensations.Count > 0)
            {
                // In multi-source mode, each pair's result is stored under its reference's
                // relationship type and NextSamples is not set. Otherwise, all slices are
                // concatenated into one list.
                if (multipleWaveformSources)
                {
                    foreach (var pair in compensations)
                    {
                        //pair.Item1 is the UserData we wish to compensate.
                        //pair.Item2 is the reference data containing the RelationshipTypeID we wish to leverage
                        trace.DataSamplesMap.AddKeyValue(pair.Item2.RelationshipTypeID, Compensate(new List<Tuple<TimeSeriesData, TimeSeriesData>>() {pair}, speedSeries) );
                    }
                }
                else
                {
                    trace.NextSamples = Compensate(compensations, speedSeries);
                }

                // The range comes from NextSamples when present. If not, it comes from the first
                // non-empty map entry in the map's enumeration order.
                if (trace.NextSamples.IsNotNull() && trace.NextSamples.Count > 0)
                {
                    trace.TimeSeriesRange = Range<DateTime>.Create(trace.NextSamples.First().DateTime, trace.NextSamples.Last().DateTime);
                }
                else if( trace.DataSamplesMap != null )
                {
                    foreach (var samples in trace.DataSamplesMap.Values)
                    {
                        if (samples.Any())
                        {
                            trace.TimeSeriesRange = Range<DateTime>.Create(samples.First().DateTime, samples.Last().DateTime);
                            break;
                        }
                    }
                }
            }
        }

        private List<DataSample> Compensate(List<Tuple<TimeSeriesData, TimeSeriesData>> compensations, IList<NormevexValue> speedSeries)
        {
            // aggregate compensated series data
            var cmp = new List<DataSample>();

            // get data equal to our speed series trend data, use the first pair, as each pair should have the same speed data
            var pair = compensations.FirstOrDefault();

            // With no pairs, null is returned, so in single-source mode NextSamples becomes null.
            if (pair == null)
            {
                // nothing was in pair, no compensation
                return null;
            }

            double speed;
            if (speedSeries == null)
            {
                // Without a speed series, speed is derived from the phase-trigger marks of the
                // first user slice.
                speed = DataConverterHelpers.CalculateSpeedBasedOnPTMarks(pair.Item1);
            }
            else
            {
                // calc speed based on compressed dataset
                IFileTimeHelper fileTimeHelper = new MediaFileTimeIdAdapter();
                var speed_trends = new FastTrendList(new List<IFastTrend>
                {
                    FastTrendData.Create(Guid.Empty, speedSeries)
                });

                var time_value = new FastTrendList(speed_trends.Compress(fileTimeHelper));
                var speedSamples = pair.Item1.Points;
                // Looks up the speed trend at the time of the last user point, with 3600 as the
                // search window. If nothing is found, the phase-trigger speed is used instead.
                var speedValue = time_value.FindSample(speedSamples.Last().TimeValue, 3600);
                speed = speedValue != null
                    ? speedValue.DataValue
                    : DataConverterHelpers.CalculateSpeedBasedOnPTMarks(pair.Item1);
            }

            // subtract reference from user data
            foreach (var compensation in compensations)
            {
                // item1 is user, item2 is reference
                if (compensation.Item1 != null)
                {
                    cmp.AddRange(Compensate(speed, compensation.Item2, compensation.Item1));
                }
            }

            return cmp;
        }

        /// <summary>
        /// This method subtracts the reference waveform in whole from the user waveform.
        ///
        /// Fixed to work properly with phase-trigger alignment - but will not handle misalignment.
        /// </summary>
        /// <param name="reference"> Reference data in its native frequency bandwidth. If this is larger than the user data, we compensate from Phase Trigger to Phase Trigger in the reference.</param>
        /// <param name="user">User data in its native frequency bandwidth.</param>
        public static void Compensate(List<DataSample> reference, List<DataSample> user)
        {
            // Handle empty reference waveforms
            if (reference.IsNull() || reference.Count == 0)
                return;

            // Double-check before we compensate.
            if ( !reference[0].IsPhaseTrigger || !user[0].IsPhaseTrigger ) {
                // Misaligned input is only logged, and the user data is left unchanged.
                Log.AtError("Error in CompensationConverterBase. Reference and or user data is not phase trigger aligned.");
                return;
            }

            var userSamples = user.Where(i => i.IsDataPoint()).ToList(); // should be in time order!
            var refSamples = reference.Where(r => r.IsDataPoint()).ToList();

            // When the user has more data points than the reference, the leading reference points
            // are taken to cover the shortfall.
            if( userSamples.Count() > refSamples.Count() ) {
                // Let's determine how far we are off by:
                int numSampleShort = userSamples.Count() - refSamples.Count();

                // Take the last data samples. Again, should be in time order.
                var append = new List<DataSample>( refSamples.Take(numSampleShort) );
                refSamples.Append(append);
            }

            // Subtraction is done by index over data points only, and the user samples are changed
            // in place. Both lists must start on a phase trigger, as checked above.
            for (int i = 0; i < userSamples.Count; i++)
            {
                userSamples[i].Double = userSamples[i].Double - refSamples[i % refSamples.Count].Double;
            }
        }

        /// <summary>
        /// This method will return a List<DataSample> with 'PhaseTrigger correct' comparison to the reference data.
        ///
        ///
        /// </summary>
        /// <param name="reference">Reference data in its native frequency bandwidth. If this is larger than the user data, we compensate from Phase Trigger to Phase Trigger in the reference.</param>
        /// <param name="user">User data in its native frequency bandwidth.</param>
        /// <returns>List of DataSamples representing the 'User minus the reference'</returns>
        public static List<DataSample> Compensate(double speed, TimeSeriesData reference, TimeSeriesData user)
        {
            int frequency = 0;
            // the new dataset
            var cmp = new List<DataSample>();
            int reference_pos = 0;

            if (user == null)
            {
                return cmp;
            }
            // Throws on an empty point list. CanCompensate does not test for that case.
            var first_time = user.Points[0];

            // skip waveform start
            var skip_waveformstart = false;

            for (var pos = 0; pos < user.Points.Count; pos++)
            {
                // get data
                var userdata = user.Points[pos];

                // audit
                if (userdata.IsWaveformEnd)
                {
                    // The reference restarts at its beginning for the next waveform. The end
                    // marker itself still falls through to the uncompensated copy below.
                    reference_pos = 0;
                }
                else if (userdata.IsPhaseTrigger)
                {
                    // On a user phase trigger, move the reference to its next phase trigger and
                    // then one past it, so both waveforms restart at the same trigger mark. The
                    // user trigger sample itself is not emitted.
                    while (reference.IsNotNull() && (reference_pos < reference.Points.Count && !reference.Points[reference_pos].IsPhaseTrigger))
                    {
                        reference_pos++;
                    }
                    
                    reference_pos++;
                    // Marks the next emitted sample as the trigger point, so the phase mark
                    // survives on the compensated output.
                    skip_waveformstart = true;
                    continue;
                }
                else if ((reference.IsNotNull() && reference.Points.Count > reference_pos && reference.Points[reference_pos].IsPhaseTrigger))
                {
                    continue;
                }

                // With no reference sample left, or on a start or end marker, the user sample is
                // passed through unchanged and the reference restarts at 0.
                if (reference == null || reference.Points.Count == 0 || reference_pos >= reference.Points.Count || userdata.IsWaveformEnd || userdata.IsWaveformStart)
                {
                    cmp.Add(new DataSample(userdata.TimeValue, userdata.DataValue) { Status = userdata.Status, Speed = speed, IsPhaseTrigger = userdata.IsPhaseTrigger, IsWaveformEnd = userdata.IsWaveformEnd, IsWaveformStart = userdata.IsWaveformStart });
                    reference_pos = 0;
                    continue;
                }

                // get reference
                var referencedata = reference.Points[reference_pos];
                // Reference start and end markers are not subtracted. The user sample paired with
                // them is consumed without output, but both positions still advance.
                if (!referencedata.IsWaveformStart && !referencedata.IsWaveformEnd)
                {
                    // add compensated value
                    cmp.Add(new DataSample(userdata.TimeValue, userdata.DataValue - referencedata.DataValue) { Status = userdata.Status | referencedata.Status, Speed = speed, Size = skip_waveformstart ? 6 : 0, IsPhaseTrigger = skip_waveformstart, IsWaveformEnd = userdata.IsWaveformEnd, IsWaveformStart = userdata.IsWaveformStart, TimeOffset = (userdata.TimeValue - first_time.TimeValue).TotalSeconds, Frequency = frequency });
                    // Frequency counts the emitted samples that are not trigger-marked. The first
                    // such sample gets 0, the next 1, and so on.
                    if (!skip_waveformstart)
                    {
                        frequency++;
                        
                    }
                }
                skip_waveformstart = false;
                reference_pos++;
            }

            return cmp;
        }

        private TimeSeriesData CreateTimeSeriesData(List<NormevexValue> points)
        {
            // The slice gets an empty cache id and a time range stamped at creation. Only its
            // points are used further on.
            return new TimeSeriesData(CacheId.Empty, Range<DateTime>.Create(DateTime.Now, DateTime.Now), DateTime.Now)
            {
                Points = points
            };
        }

        /// <summary>
        /// This list should be all reference types that need to be compensated. If more are added to the reference document, 
        /// they should be added to this list as well if the user wants compensation to it.
        /// </summary>
        private static List<Guid> reference_types = new List<Guid>() {
                                                                          DataReference.HasTimebaseWaveformA,
                                                                          DataReference.HasTimebaseWaveformB,
                                                                          DataReference.HasTimebaseWaveform,
                                                                          DataReference.HasManyWaveforms,
                                                                          DataReference.HasSpectralWaveform,
                                                                          DataReference.HasRawSpectralWaveformA,
                                                                          DataReference.HasRawSpectralWaveformB,
                                                                          DataReference.HasSpectralWaveform,
                                                                          DataReference.HasSpectralWaveformA,
                                                                          DataReference.HasSpectralWaveformB
                                                                      };

        /// <summary>
        /// Returns at most one user/reference pair per listed reference type, in list order. Types
        /// with no user or no reference waveform are skipped.
        /// </summary>
        protected virtual IList<Tuple<TimeSeriesData, TimeSeriesData>> GetCompensationParticipants(IList<TimeSeriesData> relavantSeries)
        {
            var works = new List<Tuple<TimeSeriesData, TimeSeriesData>>();

            foreach (var reference in reference_types.Distinct())
            {
                // The raw waveform of the same reference type serves as the reference to subtract.
                var refWaveform = DataConverterHelpers.GetSpecificSeries(relavantSeries, reference, TimeSources.RawWaveform);
                var pTWaveform = DataConverterHelpers.GetSpecificSeries(relavantSeries, reference, TimeSources.PhaseTriggerWaveform);
                var cPTWaveform = DataConverterHelpers.GetSpecificSeries(relavantSeries, reference, TimeSources.CollinearPhaseTriggerWaveform);

                // The phase-trigger waveform is preferred over the collinear phase-trigger
                // waveform when both exist.
                TimeSeriesData userWaveform = pTWaveform.IsNotNull() ? pTWaveform : cPTWaveform;

                if (userWaveform.IsNotNull() && refWaveform.IsNotNull())
                {
                    works.Add(Tuple.Create(userWaveform, refWaveform));
                }
            }

            return works;
        }
    }
}
