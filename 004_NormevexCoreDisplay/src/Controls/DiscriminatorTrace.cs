/*
 * Splits a trace's samples into consecutive runs that share a State. Each run is handed to a
 * callback together with the trace and a brush, so the caller can draw it as its own series. The
 * class listens both for changes within the trace's sample collection and for the collection being
 * replaced. Either case clears every run and rebuilds them all from trace.DataSamples. The
 * callback runs once per run in the constructor and again on each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.ComponentModel;

using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

using System.Windows.Media;

namespace Normevex.CoreDisplay.Controls
{
    public class DiscriminatorTrace
    {
        readonly List<ManualObservableCollection<DataSample>> allSegments = new List<ManualObservableCollection<DataSample>>();

        readonly Trace trace;
        ManualObservableCollection<DataSample> observedSamples;
        readonly Action<Trace, ManualObservableCollection<DataSample>, LineStyle, Brush> createAndAddSegment;

        public IReadOnlyList<ManualObservableCollection<DataSample>> Segments
        {
            get { return allSegments.AsReadOnly(); }
        }

        public DiscriminatorTrace(Trace trace, Action<Trace, ManualObservableCollection<DataSample>, LineStyle, Brush> createAndAddSegment)
        {
            this.trace = trace;
            this.createAndAddSegment = createAndAddSegment;

            observedSamples = trace.DataSamples;
            observedSamples.CollectionChanged += DataSamples_CollectionChanged;

            trace.PropertyChanged += Trace_PropertyChanged;

            ClearSegments();

            Process(trace.DataSamples);
        }

        private void Trace_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DataSamples")
            {
                Log.AtDebug("DataSamples were replaced");
                // Unhooking the old collection first stops edits to it from triggering rebuilds
                // after it has been replaced.
                observedSamples.CollectionChanged -= DataSamples_CollectionChanged;
                observedSamples = trace.DataSamples;
                observedSamples.CollectionChanged += DataSamples_CollectionChanged;
                Reset();
            }
        }

        private void DataSamples_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Reset();
        }

        private void Reset()
        {

            Log.AtDebug("Resetting");
            ClearSegments();

            Process(trace.DataSamples);
        }

        private void ClearSegments()
        {
            foreach (ManualObservableCollection<DataSample> segment in allSegments)
            {
                // Each run is emptied before being dropped, so any series still bound to it shows
                // no points.
                segment.Clear();
            }
            allSegments.Clear();
        }

        void Process(ManualObservableCollection<DataSample> samples)
        {
            if (samples == null || samples.Count == 0)
            {
                return;
            }

            int idxSample = 0;
            while (idxSample < samples.Count)
            {
                String lastDataDotColor = samples[idxSample].DataDotColor;
                State lastState = samples[idxSample].State;
                var currentSegment =
                    new ManualObservableCollection<DataSample>(
                        samples.Skip(idxSample).TakeWhile(ds => ds.IsNull() || ds.State == lastState));

                allSegments.Add(currentSegment);
                // A null DataDotColor on the run's first sample selects the trace's brush;
                // otherwise that sample's DotColor is used.
                Brush brushTouse = (lastDataDotColor == null)  ? trace.Brush : samples[idxSample].DotColor;
                createAndAddSegment(trace, currentSegment, LineStyle.None, brushTouse);

                idxSample += currentSegment.Count;
            }
        }
    }
}
