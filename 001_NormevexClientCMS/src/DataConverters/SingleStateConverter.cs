/*
 * Stamps all of a trace's effective samples with the user-defined state in force at the first
 * non-null sample's time, and colours them to match. It runs only when the trace has a
 * HasManyStates relationship and at least one related series. States come from the many-event
 * series whose Id equals that relationship's child, ordered by time through StateConverterHelpers.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;

namespace Normevex.Client.CMS.DataConverters
{
    public class SingleStateConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
            if (stateRelationship == null || !DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).Any()) { return; }
            var stateSeries = timeSeriesData.Where(tsd => DataReference.IsManyEventReference(tsd.RelationshipTypeID) && tsd.Id == stateRelationship.ChildId).ToList();
            IList<NormevexValue> traceStates = StateConverterHelpers.GetOrderedTraceStates(trace, stateSeries);
            var samples = trace.GetEffectiveSamples().ToList();
            DataSample sample = samples.FirstOrDefault(s => s != null);
            // With no non-null sample there is no timestamp to look up a state for, so NextSamples
            // is left as it was.
            if (sample == null) { return; }
            var stateInfo = StateConverterHelpers.GetStateInformation(traceStates, sample.DateTime);

            SolidColorBrush defaultColor = null;
            // The trace brush is read inside UI.Update and serves as the fallback colour when
            // state colouring does not apply.
            UI.Update(() => defaultColor = trace.Brush);
            // Only Item1 (the State) is used; the state's start time in Item2 is ignored here.
            StateConverterHelpers.UpdateStateAndColor(samples, defaultColor, stateInfo.Item1);
            trace.NextSamples = samples;
        }
    }
}
