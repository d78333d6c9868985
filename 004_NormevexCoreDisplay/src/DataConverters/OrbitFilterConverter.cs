/*
 * Builds a synthetic orbit waveform for a trace from filtered amplitude and phase vectors. It
 * reads A and B vector sets from the trace's related series, plus once-speed vectors used as
 * slow-roll compensation. It also reads the filtered speed and the config value N. Each channel is
 * turned into a cosine waveform over the preferred number of orbit revolutions. The A samples come
 * first, then the B samples, and the result is written to trace.NextSamples along with the trace's
 * time range.
 */
namespace Normevex.CoreDisplay.DataConverters
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using Normevex.Core;
	using Normevex.Core.Client.Helpers;
	using Normevex.Core.Domain;
	using Normevex.Core.Domain.CMS;
	using Normevex.Core.Extensions;
	using Normevex.CoreDisplay.Interfaces;
	using Normevex.Client.CMS.DataConverters;

	public class OrbitFilterConverter : IDataConverter
	{
		/// <summary>
		/// When true, each pass subtracts the once-speed (slow-roll) vector and gives up with a
		/// trace error if that vector is not valid.
		/// </summary>
		private readonly bool isCompensated;

		public OrbitFilterConverter(bool isCompensated)
		{
			this.isCompensated = isCompensated;
		}


		public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, Core.Interfaces.IObjectIndexer config)
		{
			var relevantTimeSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
            // A related series whose RelationshipOrder is 32 switches the primary vectors to the
            // secondary timebase; otherwise TimeSources.None is used.
            bool hasSecondaryTimebase = relevantTimeSeries.Any(series => series.RelationshipOrder == 32);
            var source = hasSecondaryTimebase ? TimeSources.SecondaryTimebase : TimeSources.None;

            var aAmpAndPhaseSt = GetDataSet(relevantTimeSeries, source, true);
            var bAmpAndPhaseSt = GetDataSet(relevantTimeSeries, source, false);

            var aAmpAndPhaseOr = GetDataSet(relevantTimeSeries, TimeSources.OnceSpeed, true);
            var bAmpAndPhaseOr = GetDataSet(relevantTimeSeries, TimeSources.OnceSpeed, false);

            // In each pair, Item1 is the measured vector and Item2 is the compensation vector.
            var passOneDatalist = Tuple.Create(aAmpAndPhaseSt, aAmpAndPhaseOr);
            var passTwoDatalist = Tuple.Create(bAmpAndPhaseSt, bAmpAndPhaseOr);

			#region Getting Config properties

			// N defaults to 1 when the config has no value. It sets how many cosine cycles are
			// drawn per revolution.
			var holder = config["PlotComponents[Name->ampA].N"];
			var numberOfSamples = 1f;
			if (holder.IsNotNull())
			{
				numberOfSamples = (float)holder;
			}

			#endregion

			#region Filtering the Data

			// The first point that is not null in the first HasFilteredSpeed series gives the
			// speed. If there is none, speed is 0 and no samples are produced.
			var speedPoint = relevantTimeSeries.GetSeriesWithTypeIds(new List<Guid>() { DataReference.HasFilteredSpeed })
				.FirstOrDefault().Coalesce(ts => ts.Points.FirstOrDefault(sp => sp.IsNotNull()));

			var speed = speedPoint.Coalesce(sp => sp.DataValue, 0);

			var scale = 1.0;

			// PeakToPeak halves the amplitude and RMS multiplies it by 1.414; other sub-units keep
			// a factor of 1.
			switch (trace.SubUnit)
			{
				case SubUnits.PeakToPeak:
					scale = .5;
					break;
				case SubUnits.RMS:
					scale = 1.414;
					break;
			}

			if (aAmpAndPhaseSt.HasAmplitudeData || bAmpAndPhaseSt.HasAmplitudeData)
			{
				trace.ClearErrors();
                trace.NextSamples = this.FilterCompensate(passOneDatalist, passTwoDatalist, scale, speed, numberOfSamples, trace, config);

				// The range runs from the start marker to the end marker of the combined output.
				if (trace.NextSamples.Count > 0)
				{
					trace.TimeSeriesRange = Range<DateTime>.Create(trace.NextSamples.First().DateTime, trace.NextSamples.Last().DateTime);
				}
				else
				{
					// With no samples, the trace is cleared and given a zero-width range at the
					// amplitude timestamp of A, or of B if A has none.
					trace.ClearData = true;
					var t = aAmpAndPhaseSt.AmplitudeData ?? bAmpAndPhaseSt.AmplitudeData;
					var dt = t.TimeSeriesDynamicTimestamp;
					trace.TimeSeriesRange = Range<DateTime>.Create(dt, dt);
				}
			}
			else
			{
				// With no amplitude data on either channel, the errors and time range are left as
				// they were.
				trace.NextSamples = new List<DataSample>();
			}
			#endregion
		}

		private List<DataSample> FilterCompensate(
            Tuple<VectorTimeSeriesData, VectorTimeSeriesData> dataPairA,
            Tuple<VectorTimeSeriesData, VectorTimeSeriesData> dataPairB,
			double scale,
			double speed,
			double n,
			Trace trace,
			Core.Interfaces.IObjectIndexer config)
		{
			trace.ClearErrors();

            // Errors appended by either pass stay on the trace; the B samples follow the A
            // samples.
            return this.FilterCompensate(scale, speed, n, trace, dataPairA).Append(this.FilterCompensate(scale, speed, n, trace, dataPairB));
		}

	    /// <summary>
	    /// Returns an empty list when there is no amplitude data, when required compensation is
	    /// missing, or when the speed is zero.
	    /// </summary>
	    private List<DataSample> FilterCompensate(double scale, double speed, double n, Trace trace, Tuple<VectorTimeSeriesData, VectorTimeSeriesData> dataPair)
	    {
	        var datalist = new List<DataSample>();

	        var AmpAndPhase = dataPair.Item1;
	        if (!AmpAndPhase.HasAmplitudeData)
	        {
	            return datalist;
	        }

	        var orbitRevolutions = GeneralPreference.GetGlobalPreference().OrbitRevolutions;
	        var samplesPerRev = SamplesPerRev(orbitRevolutions);
	        var duration = samplesPerRev * orbitRevolutions;

	        // Only the first point is used. The phase defaults to 0 when there is no phase series.
	        var amp = AmpAndPhase.AmplitudeData.Points.First().DataValue * scale;
	        var phase = AmpAndPhase.HasPhaseData ? AmpAndPhase.PhaseData.Points.First().DataValue : 0;

	        var vector = new PolarVector(amp, phase);

	        var holderA = AmpAndPhase.AmplitudeData.Points.First().Status;
	        var holderB = AmpAndPhase.HasPhaseData
	            ? AmpAndPhase.PhaseData.Points.First().Status
	            : (uint)DataStatus.Valid;
	        // Status bits are OR-combined, and a missing phase counts as Valid.
	        var status = holderB | holderA;

	        var hasSlowRollValues = false;
	        var slowRollVector = default(PolarVector);

	        if (this.isCompensated)
	        {
	            var compensationAmpAndPhase = dataPair.Item2;
	            if (!compensationAmpAndPhase.HasValidVectorData)
	            {
	                trace.AppendError("NoCompensation".Translate() + " " + trace.NameId);
	                return datalist;
	            }
	            hasSlowRollValues = true;
	            slowRollVector = new PolarVector(compensationAmpAndPhase.AmplitudeData.Points.First(p => p.IsNotNull())
	                .DataValue * scale,
	                compensationAmpAndPhase.PhaseData.Points.First(p => p.IsNotNull()).DataValue);

	            vector -= slowRollVector;

	            status |= compensationAmpAndPhase.AmplitudeData.Points.First(p => p.IsNotNull()).Status |
	                      compensationAmpAndPhase.PhaseData.Points.First(p => p.IsNotNull()).Status;
	        }


	        // The sample period below divides by speed, so zero speed has to stop here.
	        if (speed == 0)
	        {
	            return datalist;
	        }

	        // The amplitudes are divided by scale again, so the description reports unscaled
	        // values.
	        var sample = new Setpoint.Core.Domain.CMS.ReferenceSample()
	        {
	            HasSlowRoll = hasSlowRollValues,
	            FilteredAmplitude = vector.Amplitude / scale,
	            FilteredPhase = vector.Phase,
	            SlowRollAmplitude = slowRollVector.Amplitude / scale,
	            SlowRollPhase = slowRollVector.Phase
	        };

	        var startTime = AmpAndPhase.AmplitudeData.TimeSeriesDynamicTimestamp;

	        // For example, N=2 gives a density of 64, so the cosine completes two cycles per 128
	        // samples.
	        var sampleDensity = samplesPerRev / n;

	        // One revolution takes 60/speed seconds. At 3600 rpm with 2 revolutions, duration is
	        // 256, giving 1/7680 s per sample, which is about 1302 ticks of 100 ns.
	        var sample_rate_SEC = ((1.0 / ((speed / 60.0) * 1.0)) * orbitRevolutions) / duration;
	        var sample_rate_TICKS = (long)(sample_rate_SEC * 10000000);

	        datalist.Add(new DataSample(startTime, 0.0)
	        {
	            IsWaveformStart = true,
	            Status = status,
	            Speed = speed,
	            Description = sample
	        });

	        int counter = 0;

	        // Duration is 128 samples times the number of revolutions.
	        for (uint i = 0; i < duration; i++)
	        {
	            var offset_TICKS = sample_rate_TICKS * i;
	            var rad = 2 * Math.PI * i / sampleDensity;

	            // Subtracting the phase places the cosine peak at the vector's phase angle.
	            var angle = rad - vector.Phase.ToRadians();
	            var val = vector.Amplitude * Math.Cos(angle);

	            var currentTimestamp = startTime.AddTicks(offset_TICKS);

	            // At the start of each revolution, an extra phase-trigger sample with the same
	            // timestamp and value comes before the regular sample.
	            if (i % samplesPerRev == 0)
	            {
	                datalist.Add(new DataSample(currentTimestamp, val, 2)
	                {
	                    Description = sample,
	                    IsPhaseTrigger = true,
	                    Status = status,
	                    Speed = speed,
	                    TimeOffset = (sample_rate_SEC * i)
	                });
	            }

	            // Frequency numbers only the regular samples, from 0 to duration-1.
	            datalist.Add(new DataSample(currentTimestamp, val, 0)
	            {
	                Description = sample,
	                IsPhaseTrigger = false,
	                Status = status,
	                Speed = speed,
	                TimeOffset = (sample_rate_SEC * i),
	                Frequency = counter++
	            });
	        }

	        // The end marker is placed at the end of the window, one sample period after the last
	        // sample.
	        var endTime = startTime.Add(TimeSpan.FromSeconds(sample_rate_SEC * duration));

	        datalist.Add(new DataSample(endTime, 0.0)
	        {
	            IsWaveformEnd = true,
	            Status = status,
	            Speed = speed,
	            Description = sample
	        });

	        return datalist;
	    }

		/// <summary>
		/// Returns 128 whatever the argument is.
		/// </summary>
		private uint SamplesPerRev(int numberOfRevs)
		{
			return 128;
		}

		/// <summary>
		/// Both the amplitude and the phase series come from the same time source; shouldGetA
		/// selects the A or B references.
		/// </summary>
		private VectorTimeSeriesData GetDataSet(IList<TimeSeriesData> relevantSeries, TimeSources source, bool shouldGetA)
		{
			var ampDataRef = shouldGetA
				? DataReference.HasAmplitudeA
				: DataReference.HasAmplitudeB;
			var phaseDataRef = shouldGetA
				? DataReference.HasPhaseA
				: DataReference.HasPhaseB;

			var ampData = relevantSeries.GetSpecificSeries(ampDataRef, source);
			var phaseData = relevantSeries.GetSpecificSeries(phaseDataRef, source);

            return new VectorTimeSeriesData(ampData, phaseData);
		}
	}
}
