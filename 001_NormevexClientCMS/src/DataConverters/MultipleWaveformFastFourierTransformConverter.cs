/*
 * Builds FFT spectra from a trace's raw waveform series, either one channel or an A/B pair, and
 * adds them to the trace's samples as delimited blocks. It first reads data rate and length
 * through the spectral-waveform relationship to bound the line count. It also collects the
 * reference spectra used for compensation, the speed series and the ordered trace states. It then
 * walks the parsed waveforms in step, compensating each one, skipping any with invalid data and
 * computing one spectrum per waveform or pair. Compensation errors on the trace are set or removed
 * depending on whether the plot is compensated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain;
using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Client.Helpers;

namespace Normevex.Client.CMS.DataConverters
{
	public class MultipleWaveformFastFourierTransformConverter : FastFourierTransformConverter
	{
        public override void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            trace.ClearErrors();

            SpectrumPreference preference = All.AllStores[Stores.Client].All(new SpectrumPreference()).FirstOrDefault();
            // Once the trace holds at least the preferred display limit of samples, no further
            // spectra are added.
            if (preference != null && trace.Count >= preference.DisplayLimit)
            {
                return;
            }
            var samplerate = Container.Provider.ResolvePath(trace.Relationships.FirstOrDefault(x => DataReference.IsSpectralWaveformReference(x.TypeId)), "Data Rate", String.Empty);
            int sampleRate = String.IsNullOrEmpty(System.Convert.ToString(samplerate)) ? 0 : System.Convert.ToInt32(samplerate);

            // Length defaults to 2048 points when no "Data Length" is resolved. Lines are length /
            // 2.56, capped at 3200: 2048 gives 800 lines, and 16384 gives 6400, which is capped to
            // 3200.
            int length = 2048;
            var deltaX = Container.Provider.ResolvePath(trace.Relationships.FirstOrDefault(x => DataReference.IsSpectralWaveformReference(x.TypeId)), "Data Length", String.Empty);
            int pointsSpacing = String.IsNullOrEmpty(System.Convert.ToString(deltaX)) ? 0 : System.Convert.ToInt32(deltaX);

            if (pointsSpacing != 0)
            {
                length = pointsSpacing;
            }

            int reduction = (int) (length / 2.56);

            int maxLines = Math.Min(3200, reduction);

            var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            var spectrum = DataConverterHelpers.GetSpecificSeries(relatedSeries, DataReference.HasSpectralWaveformA, TimeSources.Event);
            var spectrumb = DataConverterHelpers.GetSpecificSeries(relatedSeries, DataReference.HasSpectralWaveformB, TimeSources.Event);
            // Speed is searched in all incoming series, not only in those related to this trace.
            var speedData = DataConverterHelpers.GetSpecificSeries(timeSeriesData, DataReference.HasAssociatedSpeed, TimeSources.Data);


            // tsds stays null when the trace has no many-states relationship and is passed on as
            // it is.
            IList<TimeSeriesData> tsds = null;
            var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
            if (stateRelationship != null)
            {
                tsds = timeSeriesData.Where(tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId).ToList();
            }
            var traceStates = StateConverterHelpers.GetOrderedTraceStates(trace, tsds);

            // Channel A's reference falls back to the unlabelled spectral waveform series.
            if (spectrum == null)
                spectrum = DataConverterHelpers.GetSpecificSeries(relatedSeries, DataReference.HasSpectralWaveform, TimeSources.Event);

            var rawWaveforms = DataConverterHelpers.GetSpecificSeries(relatedSeries, DataReference.HasManyWaveformsA, TimeSources.Data);
            var rawWaveforms2 = DataConverterHelpers.GetSpecificSeries(relatedSeries, DataReference.HasManyWaveformsB, TimeSources.Data);
            // Raw waveforms for channel A fall back the same way; without any, nothing is
            // produced.
            if(rawWaveforms == null)
                rawWaveforms = DataConverterHelpers.GetSpecificSeries(relatedSeries, DataReference.HasManyWaveforms, TimeSources.Data);
            if (rawWaveforms == null)
                return;

            bool hasRawWaveform2 = rawWaveforms2 != null;

            var plot = config as Plot;
            string loggerNameError = Tordator.Core.Strings.NoCompensation + " " + trace.NameId;
            string invalidWaveformError = Tordator.Core.Strings.InvalidReferenceDataError + " " + trace.NameId; 

            if (plot == null || !plot.IsCompensated)
            {
                trace.RemoveError(loggerNameError);
                trace.RemoveError(invalidWaveformError);
            }
            else
            {
                // For a compensated plot, a missing reference spectrum for either channel in use
                // adds the no-compensation error. Otherwise, invalid data in a reference adds the
                // invalid-reference error.
                if (spectrum == null || (hasRawWaveform2 && spectrumb == null))
                    trace.AppendError(loggerNameError);
                else if (TimeSeriesErrorAndStatusConverter.ContainsState(spectrum, DataStatus.InvalidData) ||
                    (hasRawWaveform2 && TimeSeriesErrorAndStatusConverter.ContainsState(spectrumb, DataStatus.InvalidData)))
                    trace.AppendError(invalidWaveformError); 
            }

            //Convert the Waveforms
            var timestampSamples = ToDataSamples(spectrum);
             var timestampSamples2 = ToDataSamples(spectrumb);

            var resultingSamples = new List<DataSample>();
            var waveform2 = new List<DataSample>();

            // A null series parses to an empty sequence, so the B enumerator is only moved when a
            // second channel exists.
            using (var waveforms = ParseWaveforms(rawWaveforms, traceStates).GetEnumerator())
            using (var waveforms2 = ParseWaveforms(rawWaveforms2, traceStates).GetEnumerator())
            {
                // Processing stops as soon as either channel in use runs out of waveforms.
                bool finished = !waveforms.MoveNext();
                if (hasRawWaveform2)
                    finished |= !waveforms2.MoveNext();

                while (!finished)
                {
                    var waveform = waveforms.Current;

                    if (!hasRawWaveform2)
                    {
                        CompensationConverter.Compensate(timestampSamples, waveform);
                    }
                    else
                    {
                        waveform2 = waveforms2.Current;

                        //safety measure, in case the spectrum has not been computed for each waveform
                        if (Math.Abs((waveform.First().DateTime - waveform2.First().DateTime).TotalMilliseconds) > TimeSpan.FromMilliseconds(1).TotalMilliseconds)
                        {
                            Log.AtWarning("Detected unsynchronized waveform pairs, searching for match: " + waveform.First().DateTime.ToString() + ", " + waveform2.First().DateTime.ToString());
                            if (waveform.First().DateTime > waveform2.First().DateTime)
                                finished |= !waveforms2.MoveNext();
                            else
                                finished |= !waveforms.MoveNext();
                            continue;
                        }

                        CompensationConverter.Compensate(timestampSamples, waveform);
                        CompensationConverter.Compensate(timestampSamples2, waveform2);

                        finished |= !waveforms2.MoveNext();
                    }

                    // The enumerators are advanced before the spectrum is computed, while waveform
                    // and waveform2 still hold the current pair.
                    finished |= !waveforms.MoveNext();

                    // In single-channel mode waveform2 stays an empty list, so only channel A's
                    // status matters.
                    bool hasBadStatus = waveform == null || waveform.Any(s => s.Status == (uint)DataStatus.InvalidData);
                    bool hasBadStatus2 = waveform2 == null || waveform2.Any(s => s.Status == (uint)DataStatus.InvalidData);
                    if (!hasBadStatus && (!hasRawWaveform2 || !hasBadStatus2))
                    {
                        // Speed is looked up at the time of the waveform's last sample.
                        double speed = FastFourierTransformConverter.FindSpeed(new List<TimeSeriesData> { speedData }, trace, waveform.Last().DateTime, out var speedStatus);

                        resultingSamples.AddRange(EncodeFFT(
                            ComputeSamplesFFT(hasRawWaveform2, speed, speedStatus, trace, container, waveform, waveform2, sampleRate, maxLines, false)
                        ));
                    }
                }
            }

            // Results go to NextSamples when it exists; otherwise they go to AddSamples, which is
            // created first if missing.
            if (trace.NextSamples != null)
            {
                trace.NextSamples.Append(resultingSamples);
            }
            else
            {
                if (trace.AddSamples == null)
                    trace.AddSamples = new List<DataSample>();

                trace.AddSamples.Append(resultingSamples);
            }
        }

		private List<DataSample> ToDataSamples(TimeSeriesData data)
		{
            // Only points passing IsDataPoint are kept, and a null series gives an empty list,
            // which compensation receives as it is.
            List<DataSample> samples = new List<DataSample>();

            if (data != null)
            {
                foreach (var point in data.Points)
                {
                    if (point.IsDataPoint())
                    {
                        samples.Add(point.ToDataSample());
                    }
                }
            }

            return samples;
		}

		/// <summary>
		/// Lazily splits the point stream into waveforms bounded by start and end markers. A start
		/// marker opens a new list and looks up the state at its time. An end marker stamps that
		/// state on every collected sample and yields the list. Null points are logged and skipped.
		/// </summary>
		private IEnumerable<List<DataSample>> ParseWaveforms(TimeSeriesData waveformSeries, IList<NormevexValue> traceStates)
		{
			if (waveformSeries == null)
				yield break;

			List<DataSample> samples = new List<DataSample>();

			var wfState = State.Empty;
			var lastUserStateIndex = -1;

			foreach (var sample in waveformSeries.Points)
			{
                if (sample == null)
                {
                    Log.AtError("Null sample found in raw waveform!");
                    continue;
                }

				if (sample.IsWaveformEnd)
				{
					foreach (var s in samples)
					{
						s.State = wfState;
					}

					yield return samples;
				}
				else if (sample.IsWaveformStart)
				{
					samples = new List<DataSample>();

					var state = StateConverterHelpers.GetStateInformation(traceStates, sample.TimeValue, lastUserStateIndex);
					var index = state.Item1.SequenceNumber;

					//anything that doesnt belong to a state will be gray
					if (lastUserStateIndex != index)
						wfState = state.Item1;
				}
				else
				{
					samples.Add(sample.ToDataSample());
				}
			}
		}

		/// <summary>
		/// Wraps one spectrum in start and end markers that carry the colour and state of its first
		/// and last samples. An empty spectrum still yields a marker pair, stamped with the current
		/// time and value 0.
		/// </summary>
		private static List<DataSample> EncodeFFT(List<DataSample> list)
		{
			List<DataSample> result = new List<DataSample>();

			if (list.Count == 0)
			{
				result.Add(new DataSample(DateTime.Now, 0) { IsWaveformStart = true });
				result.Add(new DataSample(DateTime.Now, 0) { IsWaveformEnd = true });
			}
			else
			{
				var first = list.First();
				var last = list.Last();

				result.Add(new DataSample(first.DateTime, 0) 
					{ IsWaveformStart = true, DataDotColor = first.DataDotColor, State = first.State});
				result.AddRange(list);
				result.Add(new DataSample(last.DateTime, 0) 
					{ IsWaveformEnd = true, DataDotColor = last.DataDotColor, State = last.State});
			}

			return result;
		}
	}
}
