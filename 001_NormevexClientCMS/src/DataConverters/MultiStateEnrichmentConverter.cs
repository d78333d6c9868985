/*
 * Tags each active converter sample with the state in force at its time, taken from the trace's
 * many-states series. States are walked in order, and each transition closes a chunk of
 * consecutive samples, which gets the previous state. The index where the next chunk starts is
 * threaded through every call, and the last chunk runs to the end of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;

namespace Normevex.Client.CMS.DataConverters
{
    public class MultiStateEnrichmentConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
            var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

            if (stateRelationship == null || !relatedSeries.Any())
                return;

            var tsds = relatedSeries.Where(tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId).ToList();
            var orderedStates = StateConverterHelpers.GetOrderedTraceStates(trace, tsds);
            var samples = trace.ActiveConverterSamples;

            AddStateInformationToSamples(trace, orderedStates, samples);
        }

        private static void AddStateInformationToSamples(Trace trace, IList<NormevexValue> traceStates, IList<DataSample> samples)
        {
            var chunkStart = 0;
            var chunkState = State.Empty;

            foreach (var stateValue in traceStates)
            {
                var nextStateInfo = StateConverterHelpers.GetStateInformation(stateValue, -1);
                // A transition earlier than every sample finds nothing here, so no chunk is
                // closed, but the current state still advances below.
                var lastSampleInCurrentState = samples.LastOrDefault(sample => sample != null && sample.DateTime <= nextStateInfo.Item2);

                if (lastSampleInCurrentState != null)
                {
                    var firstSampleInNewState = samples.FirstOrDefault(sample => sample != null && sample.DateTime >= nextStateInfo.Item2);
                    chunkStart = AddStateInformationToChunk(lastSampleInCurrentState, firstSampleInNewState, samples, in chunkState, nextStateInfo.Item2, chunkStart, samples.IndexOf(lastSampleInCurrentState));
                }
                // A state with no colour does not replace the current one, so its samples keep the
                // preceding coloured state.
                chunkState = nextStateInfo.Item1.HasNoColor ? chunkState : nextStateInfo.Item1;
            }

            //Final State
            AddStateInformationToChunk(null, null, samples, in chunkState, DateTime.MinValue, chunkStart, samples.Count - 1);
        }

        /// <summary>
        /// Example: samples at t=0, 10 and 20, a transition at 15 and chunkStart 0. The point
        /// interpolated at 15 goes to index 2 and its copy one tick later to index 3. Indices 0 to
        /// 2 get the old state, and 3 is returned as the next chunk's start, so the colour changes
        /// exactly at the transition time.
        /// </summary>
        private static int AddStateInformationToChunk(DataSample lastSampleInCurrentState, DataSample firstSampleInNextState, IList<DataSample> samples, in State chunkState, DateTime stateTransitionTime, int chunkStart, int chunkEnd)
        {
            if (lastSampleInCurrentState != null && firstSampleInNextState != null)
            {
                var transitionSample = Normevex.Core.Client.Helpers.PointInterpolater.InterpolateBaseOnTime(lastSampleInCurrentState, firstSampleInNextState, stateTransitionTime);
                samples.Insert(++chunkEnd, transitionSample);
                var sampleCopyAheadInTime = transitionSample.Clone();
                sampleCopyAheadInTime.DateTime = sampleCopyAheadInTime.DateTime.AddTicks(1);
                samples.Insert(chunkEnd + 1, sampleCopyAheadInTime);
            }

            for (var i = chunkStart; i <= chunkEnd; i++)
            {
                if (samples[i] != null)
                    samples[i].State = chunkState;
            }

            return chunkEnd + 1;
        }
    }
}
