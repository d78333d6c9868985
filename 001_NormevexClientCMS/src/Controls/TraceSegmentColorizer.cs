/*
 * Splits a trace's samples into runs of consecutive samples with the same state and hands each
 * run, with a brush, to a caller-supplied factory. The factory builds the series. The colorizer
 * watches both the trace's DataSamples property and the current sample collection. Any change to
 * either clears all segments and rebuilds them from the start. Segments exposes a read-only view
 * of the current runs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls
{

    public class TraceSegmentColorizer
    {
        private readonly Trace trace;
        private ManualObservableCollection<DataSample> observedSamples;
        private readonly List<ManualObservableCollection<DataSample>> segments = new List<ManualObservableCollection<DataSample>>();

        //Called for each trace segment with the trace, the references to the segment's datasamples and the color brush.
        private readonly System.Action<Trace, ManualObservableCollection<DataSample>, Brush> seriesFactory;

        public IReadOnlyList<ManualObservableCollection<DataSample>> Segments => segments.AsReadOnly();

        ///<summary>Splits trace data into segments depending on the trace color property or state color property. This object also keeps itself uptodate when the trace properties change.
        ///<para>trace - data trace passed to resulting series </para>
        ///<para>seriesFactory - function called with: (trace, dataSegment, color) </para></summary>
        public TraceSegmentColorizer(Trace trace, System.Action<Trace, ManualObservableCollection<DataSample>, Brush> seriesFactory)
        {
            this.trace = trace;
            this.seriesFactory = seriesFactory;
            observedSamples = trace.DataSamples;
            observedSamples.CollectionChanged += DataSamples_CollectionChanged;
            trace.PropertyChanged += Trace_PropertyChanged;
            // The factory is already called for each initial segment inside the constructor, so it
            // has to be ready before the colorizer is built.
            ColorSegments(trace.DataSamples);
        }

        void Trace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Mindscape charts bind to this property..
            if (e.PropertyName == nameof(Trace.DataSamples))
            {
                Log.AtDebug("DataSamples were replaced");
                if (observedSamples != null)
                    observedSamples.CollectionChanged -= DataSamples_CollectionChanged;
                // When the whole collection is replaced, the handler moves from the old collection
                // to the new one before rebuilding, so later edits to the old collection no longer
                // trigger resets.
                observedSamples = trace.DataSamples;
                if (observedSamples != null)
                    observedSamples.CollectionChanged += DataSamples_CollectionChanged;
                Reset();
            }
        }

        void DataSamples_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Reset();
        }

        private void Reset()
        {
            Log.AtDebug("Resetting");
            ClearSegments();
            ColorSegments(trace.DataSamples);
        }

        private void ClearSegments()
        {
            // Old segment collections are emptied before being dropped, since series made by the
            // factory may still hold references to them.
            foreach (var ds in segments)
            {
                ds.Clear();
            }
            segments.Clear();
        }

        private void ColorSegments(ManualObservableCollection<DataSample> samples)
        {
            if (samples == null || samples.Count == 0)
                return;

            var isStateBased = GeneralPreference.GetGlobalPreference().IsStateBased;
            var i = 0;
            while (i < samples.Count)
            {
                var lastState = samples[i].State;
                var dataSegment =
                    new ManualObservableCollection<DataSample>(samples.Skip(i).TakeWhile(ds => ds == null || ds.State == lastState));
                // The state's brush is used only when the global preference is state-based and the
                // state has a colour. Otherwise the trace's own brush is used.
                var brush = isStateBased && !lastState.HasNoColor ? lastState.ColorBrush : trace.Brush;
                seriesFactory(trace, dataSegment, brush);
                segments.Add(dataSegment);
                i += dataSegment.Count;
            }
        }
    }
}
