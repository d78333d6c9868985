/*
 * Builds shaft centerline samples from a pair of proximity probe series. Convert collects the
 * trace's related series and turns the A and B series into a ProbePair. If neither probe has a
 * zero reference yet, it takes one from earlier samples. ProcessNewData then merges the two probe
 * series by timestamp, interpolating the probe that has no reading at a given time. Each merged
 * point is zero-corrected, orthogonalized and optionally rotated, then tagged with speed and
 * state. The result replaces the trace's NextSamples when any related series asks for cleared
 * data, and otherwise goes to AddSamples.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.DataConverters
{
	public class ShaftCenterlineConverter : CoreDisplay.Interfaces.IDataConverter
	{
		private readonly PolarCoordinateConverter polarCoordinateConverter = new PolarCoordinateConverter();
		public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
		{
			// When there are no pending NextSamples, the trace's current data minus fabricated
			// samples stands in for earlier data. It is used for zero-reference defaulting and as
			// the sample the first state change continues from.
			var effectiveNext = trace.NextSamples ?? trace.DataSamples.Where(s => s == null || s.IsFabricated == false).ToList(); ;
			var dataSamples = effectiveNext;
			var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData.ToList());
			var probePair = GetProbePair(trace, relatedSeries, config);
			if (probePair == null || !probePair.HasProbes)
				return;
			
			// Speed is optional: without a speeds series an empty list is used, and every sample
			// gets a speed of 0.
			var speedSeries = DataConverterHelpers.GetTypeSpecificSeries(relatedSeries, DataReference.HasManySpeeds).FirstOrDefault()?.Points ?? new List<NormevexValue>();
			IList<TimeSeriesData> relatedStateSeries = null;
			var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
			if (stateRelationship != null)
			{
				// Only event-reference series whose Id is the child of the trace's states
				// relationship supply state information. relatedStateSeries stays null when the
				// trace has no such relationship.
				relatedStateSeries = timeSeriesData.Where(tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId).ToList();
			}
			
			var previousSample = effectiveNext.LastOrDefault(s => s != null && !s.IsFabricated);
			DefaultZeroPositionWithExistingDataIfNotSet(dataSamples, probePair);
			
			var stateEvents = StateConverterHelpers.GetOrderedTraceStates(trace, relatedStateSeries);

			var localNext = ProcessNewData(probePair, speedSeries, stateEvents, previousSample, trace);
			if (relatedSeries.Any(s => s.ClearData))
				trace.NextSamples = localNext;
			else
				trace.AddSamples = localNext;
			
			trace.AppendError(DataConverterHelpers.PhaseShiftPlotError(probePair));
		}

		private static void DefaultZeroPositionWithExistingDataIfNotSet(IList<DataSample> effectiveNext, ProbePair probePair)
		{
			// The zero reference is defaulted only when both probes still have a zero of
			// practically 0 and at least one earlier sample exists. Because the first stored raw
			// values are used, new points are measured from the same origin as the points already
			// plotted.
			if (effectiveNext.Any(e => e != null) && (Math.Abs(probePair.Following.ZeroReference) < double.Epsilon && Math.Abs(probePair.Preceding.ZeroReference) < double.Epsilon))
			{
				//Default the zero reference to any existing element - its not new, so not correcting it will not visually impact the plot
				var filteredElement = effectiveNext.First(e => e != null);
				probePair.Following.ZeroReference = filteredElement.RawDouble;
				probePair.Preceding.ZeroReference = filteredElement.RawY;
			}
		}

		private List<DataSample> ProcessNewData(ProbePair probePair, IList<NormevexValue> speedSeries, IList<NormevexValue> stateEvents, DataSample previousSample, Trace trace)
		{
			var dataSamples = new List<DataSample>();
			if (!probePair.Following.HasData)
				return dataSamples;

			var shouldRotate = DataConverterHelpers.ValidatePositiveInputs(probePair);
			// The angle is negated before conversion, so the clockwise mounting angle turns into
			// the opposite rotation applied by Rotate below.
			var angleInRadians = -probePair.Preceding.ClockwiseAngle.ToRadians();

			var timeIdService = new MediaFileTimeIdAdapter();

			var speedFastTrend = FastTrendData.Create(Guid.Empty, speedSeries);
			var speedFastTrends = new FastTrendList(new List<IFastTrend>() { speedFastTrend, });
			// The speed series is wrapped as a single fast trend and compressed once, so that each
			// merged point can look up its speed by time.
			var speedFastTrendsCompressed = new FastTrendList(speedFastTrends.Compress(timeIdService));

			var preceding = 0;
			var following = 0;
			var stateNumberFromPrevious = -1;
			var sampleState = State.Empty;
			var i = 0;
			// The counter named preceding indexes Following.Points and following indexes
			// Preceding.Points. The loop stops as soon as either list runs out, so trailing points
			// of the longer series produce no samples.
			while (preceding < probePair.Following.Points.Count && following < probePair.Preceding.Points.Count)
			{
				var followingPoint = probePair.Following.Points[preceding];
				var precdingPoint = probePair.Preceding.Points[following];
				DateTime timeStamp;

				// The earlier of the two current timestamps wins, and the other probe is
				// interpolated at that time. Equal timestamps advance both indexes. With Following
				// at times [1, 3] and Preceding at [2, 3], the steps are: time 1 (Preceding has
				// nothing at or before it, so the point is skipped), time 2 (Following is
				// interpolated between 1 and 3), then time 3.
				if (followingPoint.TimeValue < precdingPoint.TimeValue)
				{
					timeStamp = followingPoint.TimeValue;
					precdingPoint = InterpolateOtherPoint(probePair.Preceding.Points, followingPoint);
					preceding++;
				}
				else
				{
					timeStamp = precdingPoint.TimeValue;
					if (followingPoint.TimeValue == precdingPoint.TimeValue)
						preceding++;
					followingPoint = InterpolateOtherPoint(probePair.Following.Points, precdingPoint);
					following++;
				}

				if (precdingPoint == null || followingPoint == null) continue;

				var yPoint = new Vector(followingPoint.DataValue, precdingPoint.DataValue);
				// When no zero reference exists, the pair's zero reference follows the current raw
				// point.
				if (Math.Abs(probePair.Following.ZeroReference) < double.Epsilon &&
				    Math.Abs(probePair.Preceding.ZeroReference) < double.Epsilon)
					probePair.ZeroReference = yPoint;

				// A speed of 0 is used when no speed sample is found near this time.
				var speedInRpms = speedFastTrendsCompressed.FindSample(followingPoint.TimeValue, 3600)?.DataValue ?? 0;
				// Raw readings are shifted by the zero reference, made orthogonal, and then
				// rotated only when the probe inputs validate.
				var correctedYY = yPoint - probePair.ZeroReference;
				correctedYY = probePair.GetOrthogonalizedVector(correctedYY); // Ensure that the two vectors are orthogonal.

				var rotatedVector = correctedYY;
				if (shouldRotate)
					rotatedVector = correctedYY.Rotate(angleInRadians);

				var keyphasorTime = 0;
				var dataSample = DataSample.Create(timeStamp, followingPoint.TimeValue, rotatedVector.X,
					followingPoint.Status | precdingPoint.Status, speedInRpms, keyphasorTime, rotatedVector.Y, false, 0u);

				// Uncorrected readings are stored with the sample so that later runs can default
				// the zero reference from them.
				dataSample.RawDouble = yPoint.X;
				dataSample.RawY = yPoint.Y;

				var numberFromPrevious = stateNumberFromPrevious;
				var (state, stateTimestamp) = StateConverterHelpers.GetStateInformation(stateEvents, timeStamp, numberFromPrevious);
				stateNumberFromPrevious = state.SequenceNumber;

				// A new state sequence number triggers state expansion with the previous sample. i
				// records where samples of the current state begin. The first point always
				// compares against -1.
				if (numberFromPrevious != stateNumberFromPrevious)
				{
					previousSample = polarCoordinateConverter.ExpandStateData(
						static (ds1, ds2, _) => true,
						2,//Both of these get to emit on the state, to ensure a clean state-change and smooth transitions between states
						false, 
						previousSample, 
						dataSample, 
						dataSamples,
						sampleState, 
						stateTimestamp,
						i);
					
					i = dataSamples.Count;
					if (previousSample != null)
					{
						dataSamples.Add(previousSample);
					}
				}
				
				// States without a color do not replace the last colored state.
				sampleState = state.HasNoColor ? sampleState : state;
				dataSamples.Add(dataSample);
				previousSample = dataSample;
			}

			// Samples after the last state change take the most recent colored state.
			var skippedSamples = dataSamples.Skip(i);
			skippedSamples.Each(s => s.State = sampleState);

			return dataSamples;
		}

		private static NormevexValue InterpolateOtherPoint(IList<NormevexValue> yPointsFiltered, NormevexValue xValue)
		{
			// upperBound is the last point at or before the target time and lowerBound the first
			// point at or after it. The point list must be in time order for these to bracket the
			// target.
			var upperBound = yPointsFiltered.LastOrDefault(mv => mv.TimeValue <= xValue.TimeValue);
			var lowerBound = yPointsFiltered.FirstOrDefault(mv => mv.TimeValue >= xValue.TimeValue);
			var precdingPoint = upperBound;
			if (upperBound != null && lowerBound != null)
				precdingPoint = new NormevexValue(
					xValue.TimeValue,
					PointInterpolater.Interpolate(upperBound.TimeValue.Ticks, upperBound.DataValue, lowerBound.TimeValue.Ticks, lowerBound.DataValue, xValue.TimeValue.Ticks),
					upperBound.Status);

			// Without both bounds, the result is the last point before the target, or null when
			// the target comes before every point, and the caller then skips it.
			return precdingPoint;
		}
		
		private ProbePair GetProbePair(Trace trace, IList<TimeSeriesData> timeSeriesData, IObjectIndexer config)
		{
			var aPoints = DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData, DataReference.HasManyValuesA);
			var bPoints = DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData, DataReference.HasManyValuesB);
			if (aPoints.IsNullOrEmpty() || bPoints.IsNullOrEmpty())
				return null;

			var xTimeSeries = aPoints.First();
			var yTimeSeries = bPoints.First();

			var end = xTimeSeries.RequestedTimeRange.End;
			// On a clear the range restarts at the A series' requested start. Otherwise an
			// existing range is only extended to the new end.
			if (trace.ClearData)
				trace.TimeSeriesRange = new Range<DateTime>(xTimeSeries.RequestedTimeRange.Start, end);
			else if (trace.TimeSeriesRange != null)
				trace.TimeSeriesRange = new Range<DateTime>(trace.TimeSeriesRange.Start, end);

			var ampNormXdcr = DataConverterHelpers.GetSpecificSeries(timeSeriesData, DataReference.HasAmplitudeA);
			var ampNormYdcr = DataConverterHelpers.GetSpecificSeries(timeSeriesData, DataReference.HasAmplitudeB);
			// The amplitude normalization is the first value of the amplitude series, or 0 when
			// that series or its points are missing.
			var ampNormX = ampNormXdcr?.Points.FirstOrDefault().Coalesce(m => (float) m.DataValue) ?? 0f;
			var ampNormY = ampNormYdcr?.Points.FirstOrDefault().Coalesce(m => (float) m.DataValue) ?? 0f;
			
			var probeTwo = Probe.FromConfig(
				yTimeSeries.Points.Where(d => d != null).ToList(),
				"two",
				config,
				ampNormY,
				yTimeSeries.RequestedTimeRange
			);
			var probeOne = Probe.FromConfig(
				xTimeSeries.Points.Where(d => d != null).ToList(),
				"one",
				config,
				ampNormX,
				xTimeSeries.RequestedTimeRange
			);
			// Probe two is built from the B series and probe one from the A series. Null points
			// are dropped from both before the pair is formed.
			return ProbePair.FromProbes(probeTwo, probeOne);
		}
	}
}
