/*
 * Builds an orbit plot for a trace by pairing two waveform series point by point into X/Y samples.
 * Convert picks the source series: either waveforms parsed from the trace's own samples, or series
 * related to the trace. It then resolves a probe pair through the overridable GetProbePair,
 * gathers user-defined state events and an optional speed series, and hands off to ProcessData.
 * ProcessData fills trace.NextSamples and uses CalculateOrbitSample for each X/Y pair.
 * RodPositionOrbitConverter swaps in raw waveforms, center-gap offsets and a different revolution
 * count, and turns off blank/bright and phase shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Domain.Reports;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;
using System.Windows;

namespace Normevex.CoreDisplay.DataConverters
{
	public class OrbitConverter : IDataConverter
	{
		/// <summary>
		/// ProcessData compares the first points of the two waveforms against this. For example,
		/// 0.5 ms apart is plotted, but 2 ms apart sets ClearData and yields no samples.
		/// </summary>
		public const double MaximumTimeDifferenceInMilliseconds = 1;
		public const double PhaseTriggerGapPercentScale = 12;

		/// <summary>
		/// Shared across every Convert call on this instance, and used only while UseBlankBright is
		/// set.
		/// </summary>
		private readonly BlankBrightConverter blankBright = new BlankBrightConverter(true, PhaseTriggerGapPercentScale);
		private readonly bool useInterleavedTrace;
		/// <summary>
		/// The base constructor turns on blank/bright and phase shift. RodPositionOrbitConverter
		/// turns both off and sets OffsetByGap, which also changes how CalculateOrbitSample derives
		/// X and Y.
		/// </summary>
		protected bool UseBlankBright;
		protected bool DoPhaseShift;
		protected bool OffsetByGap;


		public OrbitConverter(bool useInterleavedTrace = false)
		{
			this.useInterleavedTrace = useInterleavedTrace;
			this.UseBlankBright = true;
			this.DoPhaseShift = true;
		}

		public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
		{
			IList<TimeSeriesData> relatedSeries;

			// In interleaved mode the waveforms come from the trace's own effective samples rather
			// than from timeSeriesData.
			if (this.useInterleavedTrace)
			{
				relatedSeries = GetInterleavedWaveformSeries(trace);
			}
			else
			{
				relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);
			}

			// Leaves NextSamples untouched when nothing is related or trace references are
			// missing. That reference check always runs against timeSeriesData, even in
			// interleaved mode.
			if (!relatedSeries.IsNotNull() || !DataConverterHelpers.SeriesHasAllTraceReferences(trace, timeSeriesData))
			{
				return;
			}

			trace.NextSamples = new List<DataSample>();

			var probePair = GetProbePair(trace, relatedSeries, config);
			// Unlike relatedSeries, this is always taken from timeSeriesData, so the phase trigger
			// and speed lookups ignore interleaved mode.
			var ordered = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

			// see if there's a phase trigger
			var phaseTriggerSeries = ordered.FirstOrDefault(series => series.RelationshipOrder == (int)TimeSources.PhaseTriggerWaveformLink);
			var phaseTriggerExists = phaseTriggerSeries.IsNotNull();

			 // See if the trace has a state. 
			TimeSeriesData userStatesSeries = null;
			var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
			if (stateRelationship.IsNotNull())
			{
				// The state series must be a many-event reference whose Id matches the
				// relationship's child id.
				userStatesSeries = timeSeriesData.FirstOrDefault(tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId);
			} 

			// Get the State events
			var userStates = userStatesSeries.IsNotNull() ? userStatesSeries.Points : new List<NormevexValue>();
			var eventTypes = new List<int>(){ (int)Normevex.Core.Domain.EventType.UserDefinedState };
			// Keeps only points described by a CmsEventRecordView whose EventType attribute is
			// UserDefinedState. These are sorted by time for the state color lookup.
			var orderedUserStates = userStates.Where(ev => {
				var evRecord = ev.Description as CmsEventRecordView;
				if (evRecord.IsNotNull())
				{
					return evRecord.Attributes.Any(att => att.Name == "EventType" && att.IntValue == (int)Normevex.Core.Domain.EventType.UserDefinedState);
				}
				return false;
			 }).OrderBy(mv => mv.TimeValue).ToList();

			#region Plotting
			if (probePair.HasData)
			{
				// The speed series must carry the same relationship order as the phase trigger
				// when one exists, otherwise None. If none matches, speedData is null and
				// ProcessData plots with speed 0.
				var relationshipOrder = phaseTriggerExists ? (int)TimeSources.PhaseTriggerWaveformLink : (int)TimeSources.None;
				var speedLookup = new List<Guid>() { DataReference.HasFilteredSpeed, DataReference.HasSpeed };
				var speedSeries = DataConverterHelpers.GetSeriesWithTypeIds(ordered, speedLookup);
				var speedData = speedSeries.FirstOrDefault(series => series.RelationshipOrder == relationshipOrder);
				ProcessData(speedData, orderedUserStates, trace, config, probePair);
			}
			#endregion

			#region Error Handling
			// Runs even when the probe pair has no data, so the trace still receives whatever
			// PhaseShiftPlotError reports.
			var error = DataConverterHelpers.PhaseShiftPlotError(probePair);
			trace.AppendError(error);
			#endregion
		}

		public void ProcessData(TimeSeriesData speedSeries, List<NormevexValue> orderedUserStates, Trace trace, IObjectIndexer config, ProbePair probePair)
		{
			List<DataSample> samples = new List<DataSample>();
			
			trace.TimeSeriesRange = probePair.Following.TimeSeriesRange;

			NormevexValue speedSample = null;
			if (speedSeries.IsNotNull())
			{
				var speedList = new FastTrendList(new List<IFastTrend>() { FastTrendData.Create(System.Guid.Empty, speedSeries.Points) });
				var compressedFastList = new FastTrendList(speedList.Compress(new MediaFileTimeIdAdapter()));
				// Looks up a speed sample near the end of the Following range, passing 3600 as the
				// search argument.
				speedSample = compressedFastList.FindSample(probePair.Following.TimeSeriesRange.End, 3600);
			}

			Vector center = GetCenterGap(trace, config);

			DateTime first = probePair.Following.Points[0].TimeValue;
			int phaseTriggers = 0;
			bool thrashDetected = false;
			int revolutions = GetRevolutions();
			int frequency = 0;
			SolidColorBrush defaultColor = null;

			// set the brushes 
			long iStateAsFolderId = 0;
			string stateText = string.Empty;
			// State color is chosen at the earlier of the two waveforms' first timestamps. A zero
			// folder id from GetSampleColorFromState keeps the defaults of 0 and an empty text.
			DateTime firstiStateTime = probePair.Following.Points.First().TimeValue;
			if (probePair.Preceding.Points.First().TimeValue < firstiStateTime)
			{
				firstiStateTime = probePair.Preceding.Points.First().TimeValue;
			}
			var color = PolarCoordinateConverter.GetSampleColorFromState(orderedUserStates, firstiStateTime, 0);
			iStateAsFolderId = (color.Item1 != 0) ? color.Item1 : iStateAsFolderId;
			stateText = (color.Item1 != 0) ? color.Item3 : stateText;

			trace.StateColor = iStateAsFolderId.ToString();
			trace.TraceState = stateText;

			// trace.Brush is read on the UI dispatcher, and the closure copies it into
			// defaultColor for UpdateSamplesState.
			UI.Update(() => { defaultColor = trace.Brush; }, string.Empty, DispatcherPriority.Normal);
			
			var diff = probePair.Following.Points.First().TimeValue - probePair.Preceding.Points.First().TimeValue;

			if (Math.Abs(diff.TotalMilliseconds) > MaximumTimeDifferenceInMilliseconds)
			{
				trace.ClearData = true;
			}
			else
			{
				// Stops at the shorter series or once phase triggers exceed revolutions. With
				// revolutions 2 it runs while phaseTriggers is at most 2, ending right after the
				// third trigger.
				for (var sampleCount=0; sampleCount < probePair.Following.Points.Count && sampleCount < probePair.Preceding.Points.Count && revolutions >= phaseTriggers; sampleCount++)
				{
					var mx = probePair.Following.Points[sampleCount];
					var y = probePair.Preceding.Points[sampleCount];

					// Null points and waveform start/end markers are skipped without resetting
					// thrashDetected.
					if (mx != null && y != null && !mx.IsWaveformEnd && !mx.IsWaveformStart && !y.IsWaveformStart && !y.IsWaveformEnd)
					{
						// The difference is signed, so only X trailing Y by 10 ms or more is
						// rejected.
						if (mx.TimeValue - y.TimeValue < TimeSpan.FromMilliseconds(10))
						{
							// A trigger on either point produces no sample. It bumps the count and
							// flags the next pair, and continue skips the reset below.
							if (mx.IsPhaseTrigger || y.IsPhaseTrigger)
							{
								phaseTriggers++;
								thrashDetected = true;
								continue;
							}

							DataSample dataSample = CalculateOrbitSample(probePair, center, speedSample.IsNotNull() ? speedSample.DataValue : 0, first, phaseTriggers, thrashDetected, revolutions, mx, y);
							// Frequency holds the running index of plotted samples: 0, 1, 2, and
							// so on.
							dataSample.Frequency = frequency++;

							samples.Add(dataSample);
						}
						else
						{
							Log.AtWarning(string.Concat("Orbit converter found samples more than 10 milliseconds apart: ", (mx.TimeValue - y.TimeValue).TotalMilliseconds));
						}

						// The trigger flag applies to exactly one following valid pair, even if
						// that pair is rejected for its time gap.
						thrashDetected = false;
					}
				}

				#region State
				PolarCoordinateConverter.UpdateSamplesState(samples, defaultColor, iStateAsFolderId, stateText);
				#endregion

				if (UseBlankBright)
				{
					samples = blankBright.InsertBlanks(samples, probePair.Following.DataRange, probePair.Preceding.DataRange, 1024d);
				}

				if (DoPhaseShift)
				{
					DataConverterHelpers.PhaseShiftPlot(samples, probePair);
				}
			}

			// When the start times differ too much, this assigns an empty list alongside
			// ClearData.
			trace.NextSamples = samples;
		}

		/// <summary>
		/// Without OffsetByGap, X is the probe pair's orthogonalized X of (x, y) and Y stays raw.
		/// With it, both are offset from the center gap using the probe direction and angle. The
		/// byte 9 goes only to a flagged sample while blank/bright is on and phaseTriggers is below
		/// revolutions + 1; for example, revolutions 2 with phaseTriggers 3 gives 0.
		/// </summary>
		public DataSample CalculateOrbitSample(ProbePair probePair, Vector center, double speed, DateTime first, int phaseTriggers, bool nextIsPhaseTrigger, int revolutions, NormevexValue xValue, NormevexValue yValue)
		{
			var x = OffsetByGap ? DataConverterHelpers.CalcHorizontalSample(center.X, xValue.DataValue, probePair.Following.Direction) : probePair.GetOrthogonalizedVector(new Vector(xValue.DataValue, yValue.DataValue)).X;
			var y = OffsetByGap ? DataConverterHelpers.CalcVerticalSample(center.Y, yValue.DataValue, probePair.Preceding.Angle) : yValue.DataValue;

			DataSample dataSample = DataSample.Create(first, xValue.TimeValue, x, xValue.Status | yValue.Status, speed,
				nextIsPhaseTrigger && UseBlankBright && phaseTriggers < revolutions + 1 ? (byte)9 : (byte)0, 
				y, nextIsPhaseTrigger && this.UseBlankBright);
			// Raw readings are kept alongside the plotted X/Y.
			dataSample.RawDouble = xValue.DataValue;
			dataSample.RawY = yValue.DataValue;
			dataSample.DateTime = xValue.TimeValue;
			return dataSample;
		}

		/// <summary>
		/// Uses the first timebase waveform A as "X Point" and the first B as "Y Point" when
		/// building the pair from config.
		/// </summary>
		protected virtual ProbePair GetProbePair(Trace trace, IList<TimeSeriesData> timeSeriesData, IObjectIndexer config)
		{
			var waveformA = DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData.ToList(), DataReference.HasTimebaseWaveformA).FirstOrDefault();
			var waveformB = DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData.ToList(), DataReference.HasTimebaseWaveformB).FirstOrDefault();

			return ProbePair.FromConfig(waveformA, waveformB, "X Point", "Y Point", config);
		}

		protected virtual int GetRevolutions()
		{
			var globalPreference = GeneralPreference.GetGlobalPreference();
			return globalPreference.OrbitRevolutions;
		}

		/// <summary>
		/// The origin is used here, and it only matters when OffsetByGap is set.
		/// </summary>
		protected virtual Vector GetCenterGap(Trace trace, IObjectIndexer config)
		{
			return new Vector(0.0, 0.0);
		}
		
		/// <summary>
		/// The first non-empty parsed waveform becomes A and every later one B. Each gets a fresh
		/// cache id and a range from its first to last sample time. For sizes 0, 5, 5, the empty
		/// one is skipped without advancing index, so the second becomes A and the third B.
		/// </summary>
		private static IList<TimeSeriesData> GetInterleavedWaveformSeries(Trace trace)
		{
			var generatedSeries = new List<TimeSeriesData>();
			var waveforms = DataConverterHelpers.ParseMultipleWaveforms(trace.GetEffectiveSamples().ToList());
			var index = 0;
			foreach (var waveform in waveforms)
			{
				if (waveform.Count == 0)
				{
					continue;
				}

				var relationshipTypeId = DataReference.HasTimebaseWaveformA;
				if (index != 0)
				{
					relationshipTypeId = DataReference.HasTimebaseWaveformB;
				}

				var cacheId = new CacheId(System.Guid.NewGuid(), relationshipTypeId);
				var normevexValues = new List<NormevexValue>();
				foreach (var sample in waveform)
				{
					normevexValues.Add(new NormevexValue(sample.DateTime, sample.Double, sample.Status, sample.IsPhaseTrigger));
				}

				var range = Range<DateTime>.Create(waveform.First().DateTime, waveform.Last().DateTime);
				var series = new TimeSeriesData(cacheId, range, waveform.First().DateTime)
				{
					Points = normevexValues
				};

				generatedSeries.Add(series);

				index++;
			}

			return generatedSeries;
		}
	}

	/// <summary>
	/// Plots rod position from raw waveforms, offset by per-axis center gaps, with no blank/bright
	/// or phase shift.
	/// </summary>
	public class RodPositionOrbitConverter : OrbitConverter
	{
		public RodPositionOrbitConverter()
			: base(false)
		{
			this.UseBlankBright = false;
			this.DoPhaseShift = false;
			this.OffsetByGap = true;
		}

		protected override ProbePair GetProbePair(Trace trace, IList<TimeSeriesData> timeSeriesData, IObjectIndexer config)
		{
			var waveformA = DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData.ToList(), DataReference.HasRawTimebaseWaveformA).FirstOrDefault();
			var waveformB = DataConverterHelpers.GetTypeSpecificSeries(timeSeriesData.ToList(), DataReference.HasRawTimebaseWaveformB).FirstOrDefault();

			return ProbePair.FromConfig(waveformA, waveformB, "X Point", "Y Point", config);
		}

		protected override Vector GetCenterGap(Trace trace, IObjectIndexer config)
		{
			// X uses the gap computed with true, Y the gap computed with false.
			return new Vector(DataConverterHelpers.GetCenterGap(trace, config, true), DataConverterHelpers.GetCenterGap(trace, config, false));
		}

		protected override int GetRevolutions()
		{
			var globalPreference = RecipPreference.GetGlobalPreference();
			// Adds one to the configured count. For example, 3 becomes 4, letting the loop run
			// until a fifth phase trigger.
			return globalPreference.NumberOfRecipRevolutions + 1;
		}
	}
}
