/*
 * Stamps the spectral waveform samples of a trace with the user-defined state in force at each
 * list's first sample time. List A is taken from HasSpectralWaveform, falling back to
 * HasSpectralWaveformA; list B is optional. States come from many-event series linked through a
 * HasManyStates relationship. Without that relationship the state list is empty, and the helpers
 * then return an empty state for every sample.
 */
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.DataConverters
{
    public class StateConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // The trace is skipped only when neither key for list A is present.
            if (!trace.DataSamplesMap.TryGetValue(DataReference.HasSpectralWaveform, out IList<DataSample> A)
                && !trace.DataSamplesMap.TryGetValue(DataReference.HasSpectralWaveformA, out A))
            {
                return;
            }

            // B stays null when its key is missing; UpdateSampleStates checks it with
            // IsNullOrEmpty before use.
            trace.DataSamplesMap.TryGetValue(DataReference.HasSpectralWaveformB, out IList<DataSample> B);
            
            var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);

            IList<TimeSeriesData> eventSeries = null;
            if (stateRelationship != null)
            {
                eventSeries = timeSeriesData.Where(tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId).ToList();
            }

            IList<Normevex.Core.Domain.NormevexValue> traceStates = StateConverterHelpers.GetOrderedTraceStates(trace, eventSeries);
            UpdateSampleStates(A, traceStates);
            UpdateSampleStates(B, traceStates);
        }

        private void UpdateSampleStates(IList<DataSample> samples, IList<Normevex.Core.Domain.NormevexValue> stateEventData)
        {
            if (samples.IsNullOrEmpty()) { return; }

            DataSample firstSample = samples.First();
            // A null first sample makes the current UTC time the lookup time.
            var timestamp = firstSample?.DateTime ?? System.DateTime.UtcNow;
            var stateInfo = StateConverterHelpers.GetStateInformation(stateEventData, timestamp);
            // Every non-null sample in the list gets the same state; later samples are not looked
            // up individually.
            samples.Where(s => s != null).Each(s => s.State = stateInfo.Item1);
        }
    }
}
