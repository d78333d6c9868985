/*
 * Builds FFT spectrum samples for a trace from raw waveform series, either one channel or an A/B
 * pair. It first leaves early when the trace has reached the spectrum display limit or no waveform
 * series exists. Otherwise it reads the sample rate and FFT size and gathers the compensation,
 * speed and user-state series. ParseWaveforms splits the raw points into one list per waveform.
 * Paired waveforms are matched by start time, and each waveform is compensated against its
 * reference samples. A waveform without Nocomp status is transformed at the speed found for its
 * last sample and framed by EncodeFFT. The results then replace NextSamples or are added to
 * AddSamples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class MultipleWaveformFastFourierTransformConverter : FastFourierTransformConverter
    {
        public override void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            trace.ClearErrors();

            // Once the trace holds at least the preference's DisplayLimitId samples, no new
            // spectra are computed.
            var timeIntervalSpectrumPreference = Core.Client.Helpers.All.AllStores[Stores.Cms].All<SpectrumPreference>(new SpectrumPreference()).FirstOrDefault();

            if (timeIntervalSpectrumPreference.IsNotNull() && trace.Count >= timeIntervalSpectrumPreference.DisplayLimitId)
                return;


            // The rate and length come from the first spectral waveform relationship. An empty
            // value becomes 0, and a non-zero length replaces the 2048 default.
            var dataRate = Container.Provider.ResolvePath(trace.Relationships.FirstOrDefault(x => DataReference.IsSpectralWaveformReference(x.TypeId)), "Data Rate", "");
            var sampleRate = string.IsNullOrEmpty(System.Convert.ToString(dataRate)) ? 0 : System.Convert.ToInt32(dataRate);
            var fftSize = 2048; // Just chose a default number
            var dataLength = Container.Provider.ResolvePath(trace.Relationships.FirstOrDefault(x => DataReference.IsSpectralWaveformReference(x.TypeId)), "Data Length", "");
            var length = string.IsNullOrEmpty(System.Convert.ToString(dataLength)) ? 0 : System.Convert.ToInt32(dataLength);

            if (length != 0)
            {
                fftSize = length;
            }

            // Lines of resolution are the FFT size divided by 2.56 and truncated, so 2048 gives
            // 800.
            var linesOfResolution = (int) (fftSize / 2.56);

            IList<TimeSeriesData> relatedFactoryTimeSeriesData = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

            // The A and B reference series come from the trace's related series, while the speed
            // series is searched in the full input.
            var haSeries = DataConverterHelpers.GetSpecificSeries(relatedFactoryTimeSeriesData, DataReference.HasSpectralWaveformA, TimeSources.ReferenceData);
            var hbSeries = DataConverterHelpers.GetSpecificSeries(relatedFactoryTimeSeriesData, DataReference.HasSpectralWaveformB, TimeSources.ReferenceData);
            var hasSpeedSeries = DataConverterHelpers.GetSpecificSeries(timeSeriesData, DataReference.HasAssociatedSpeed, TimeSources.Raw);
            TimeSeriesData triSeries = null;

            var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);

            if (stateRelationship.IsNotNull())
            {
                // The state series is the many-event series whose Id equals the child of the
                // trace's HasManyStates relationship.
                triSeries = timeSeriesData.FirstOrDefault(tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId);
            }

            var orderedUserStates = triSeries.IsNotNull() ? triSeries.Points : new List<NormevexValue>();
            // Only events whose record view has an EventType attribute equal to 100 are kept,
            // sorted by time for the colour lookup in ParseWaveforms.
            var orderedFormats = orderedUserStates.Where(ev => ev.IsNotNull())
                                                  .Where(ev => ev.Description is CmsEventRecordView dr && dr.Attributes.Any(att => att.Name == "EventType" && att.IntValue == 100))
                                                  .OrderBy(mv => mv.TimeValue)
                                                  .ToList();

            if (haSeries == null)
            {
                // When no A-specific series exists, the single-channel reference and waveform
                // series stand in for channel A.
                haSeries = DataConverterHelpers.GetSpecificSeries(relatedFactoryTimeSeriesData, DataReference.HasSpectralWaveform, TimeSources.ReferenceData);
            }

            var hawSeries = DataConverterHelpers.GetSpecificSeries(relatedFactoryTimeSeriesData, DataReference.HasManyWaveformsA, TimeSources.Raw);
            var hbwSeries = DataConverterHelpers.GetSpecificSeries(relatedFactoryTimeSeriesData, DataReference.HasManyWaveformsB, TimeSources.Raw);
            hawSeries = hawSeries ?? DataConverterHelpers.GetSpecificSeries(relatedFactoryTimeSeriesData, DataReference.HasManyWaveforms, TimeSources.Raw);

            if (hawSeries == null)
            {
                return;
            }

            // Pair mode depends only on whether a B waveform series exists.
            var hasMultipleWaveforms = hbwSeries.IsNotNull();

            var plotConfig = config as Plot;
            var noCompensationErrorMessage = "NoCompensation".Translate() + " " + trace.NameId;
            var rawInvalidErrorMessage = "InvalidReferenceDataError".Translate() + " " + trace.NameId;

            // With compensation on, a missing reference adds the no-compensation error, and a
            // reference containing Nocomp adds the invalid-reference error. With compensation off,
            // both messages are removed.
            if (plotConfig != null && plotConfig.IsCompensated)
            {
                if (haSeries.IsNull() || hasMultipleWaveforms && hbSeries.IsNull())

                {
                    trace.AppendError(noCompensationErrorMessage);
                }
                else if (TimeSeriesErrorAndStatusConverter.ContainsState(haSeries, DataStatus.Nocomp) || hasMultipleWaveforms && TimeSeriesErrorAndStatusConverter.ContainsState(hbSeries, DataStatus.Nocomp))
                {
                    trace.AppendError(rawInvalidErrorMessage);
                }
            }
            else
            {
                trace.RemoveError(noCompensationErrorMessage);
                trace.RemoveError(rawInvalidErrorMessage);
            }

            var horizontalCompensationSamples = ToDataSamples(haSeries);
            var verticalCompensationSamples = ToDataSamples(hbSeries);

            SolidColorBrush defaultColor = null;
            // The trace brush is read inside the UI update callback and becomes the default colour
            // for parsed waveforms.
            Core.Client.UI.Update(() =>
            {
                defaultColor = trace.Brush;
            });
            var fftDataSamples = new List<DataSample>();

            List<DataSample> horizontalCompensationList = null;
            List<DataSample> verticalCompensationList = new List<DataSample>();

            // ParseWaveforms yields nothing for a null series, so the B enumerator can be created
            // even in single-channel mode.
            using (var iteratorHA = ParseWaveforms(hawSeries, defaultColor, orderedFormats).GetEnumerator())
            using (var iteratorHB = ParseWaveforms(hbwSeries, defaultColor, orderedFormats).GetEnumerator())
            {
                // Processing ends as soon as any needed enumerator runs out, including before the
                // first pair.
                var isFinished = !iteratorHA.MoveNext();

                if (hasMultipleWaveforms)
                    isFinished |= !iteratorHB.MoveNext();

                while (!isFinished)
                {
                    horizontalCompensationList = iteratorHA.Current;


                    if (hasMultipleWaveforms)
                    {
                        verticalCompensationList = iteratorHB.Current;

                        var diff = horizontalCompensationList.First().DateTime - verticalCompensationList.First().DateTime;

                        // Paired waveforms must start within 1 ms of each other. Otherwise the
                        // earlier one is dropped by advancing only its enumerator. For example, if
                        // A starts at 10:00:00.000 and B at 09:59:59.000, B advances and A is
                        // compared again on the next pass.
                        if(Math.Abs(diff.TotalMilliseconds) > TimeSpan.FromMilliseconds(1).TotalMilliseconds)
                        {
                            Log.AtWarning("Detected unsynchronized waveform pairs, searching for match: " + horizontalCompensationList.First().DateTime + ", " + verticalCompensationList.First().DateTime);
                            
                            // We need to get rid of the earlier one, as there will be no match
                            if (horizontalCompensationList.First().DateTime > verticalCompensationList.First().DateTime)
                            {
                                isFinished |= !iteratorHB.MoveNext();
                            }
                            else
                            {
                                isFinished |= !iteratorHA.MoveNext();
                            }

                            // Compensation runs only after a pair matches, so a waveform kept
                            // for the next pass is compensated once.
                            continue;
                        }

                        CompensationConverter.Compensate(horizontalCompensationSamples, horizontalCompensationList);
                        CompensationConverter.Compensate(verticalCompensationSamples, verticalCompensationList);

                        isFinished |= !iteratorHB.MoveNext();
                    }
                    else
                    {
                        CompensationConverter.Compensate(horizontalCompensationSamples, horizontalCompensationList);
                    }

                    // Advancing A here leaves the current list intact, because ParseWaveforms
                    // allocates a new list at each start marker.
                    isFinished |= !iteratorHA.MoveNext();

                    var horizontalHasNoComp = horizontalCompensationList == null || horizontalCompensationList.Any(s => s.Status == unchecked((uint)DataStatus.Nocomp));
                    var verticalHasNoComp = verticalCompensationList == null || verticalCompensationList.Any(s => s.Status == unchecked((uint)DataStatus.Nocomp));

                    // An FFT is computed only when no compensated sample has Nocomp status. In
                    // single-channel mode, the vertical check is ignored.
                    if (!horizontalHasNoComp && (!hasMultipleWaveforms || !verticalHasNoComp))
                    {
                        var samples = new[] {hasSpeedSeries}.ToList();

                        // Speed is looked up at the time of the waveform's last sample.
                        var speed = FindSpeed(samples, trace, horizontalCompensationList.Last().DateTime);

                        fftDataSamples.AddRange(EncodeFFT(ComputeSamplesFFT(hasMultipleWaveforms, speed, trace, container, horizontalCompensationList, verticalCompensationList, sampleRate, linesOfResolution, false)));
                    }
                }
            }


            // A non-null NextSamples is replaced with the new spectra. Otherwise they go to
            // AddSamples, which is created first when null.
            if (trace.NextSamples != null)
            {
                trace.NextSamples = fftDataSamples;
            }
            else
            {
                if (trace.AddSamples == null)
                {
                    trace.AddSamples = new List<DataSample>();
                }

                trace.AddSamples.Append(fftDataSamples);
            }
        }

        List<DataSample> ToDataSamples(TimeSeriesData data)
        {
            // A null series gives an empty list, and points that are not data points are skipped.
            var samples = new List<DataSample>();

            if (data.IsNotNull())
            {
                foreach (var dataPoint in data.Points)
                {
                    if (dataPoint.IsDataPoint())
                    {
                        samples.Add(dataPoint.ToDataSample());
                    }
                }
            }

            return samples;
        }

        IEnumerable<List<DataSample>> ParseWaveforms(TimeSeriesData waveformSeries, SolidColorBrush defaultColor, IList<NormevexValue> orderedUserStates)
        {
            // This iterator yields one sample list per waveform, delimited by start and end
            // markers. Null points are logged and skipped.
            var samples = new List<DataSample>();

            long polarActionID = 0;
            string name = String.Empty;
            int prevZone = -1;

            if (waveformSeries.IsNotNull())
            {
                foreach (var value in waveformSeries.Points)
                {
                    if (value.IsNull())
                    {
                        Log.AtError("Null sample found in raw waveform!");
                        continue;
                    }

                    if (value.IsWaveformEnd)
                    {
                        // At an end marker, the waveform's colour, action id and name are applied
                        // to its samples before the list is yielded.
                        PolarCoordinateConverter.UpdateSamplesState(samples, defaultColor, polarActionID, name);
                        yield return samples;
                    }
                    else if (value.IsWaveformStart)
                    {
                        samples = new List<DataSample>();
                        // At a start marker, a new list begins and the state lookup at the
                        // marker's time gives the action id, zone and name. The id and name are
                        // updated only when the zone differs from prevZone.
                        var tuple = PolarCoordinateConverter.GetSampleColorFromState(orderedUserStates.ToList(), value.TimeValue, prevZone);

                        var zone = tuple.Item2;
                        
                        if (prevZone != zone)
                        {
                            polarActionID = tuple.Item1;
                            name = tuple.Item3;
                        }
                    }
                    else 
                    {
                        samples.Add(value.ToDataSample());
                    }

                }
            }
        }

        static List<DataSample> EncodeFFT(List<DataSample> list)
        {
            // Wraps the spectrum in zero-valued start and end markers that copy the first and last
            // sample's time, colour and state, so 800 bins become 802 samples. An empty spectrum
            // yields just the two markers stamped with the current time.
            List<DataSample> result = new List<DataSample>();
            if (list.Count == 0)
            {
                result.Add(new DataSample(DateTime.Now, 0) { IsWaveformStart = true });
                result.Add(new DataSample(DateTime.Now, 0) { IsWaveformEnd = true });
            }
            else
            {
                DataSample first = list.First();
                DataSample last = list.Last();
                result.Add(new DataSample(first.DateTime, 0) { IsWaveformStart = true, DataDotColor = first.DataDotColor, State = first.State });
                result.AddRange(list);
                result.Add(new DataSample(last.DateTime, 0) { IsWaveformEnd = true, DataDotColor = last.DataDotColor, State = last.State });
            }
            return result;
        }
    }
}
