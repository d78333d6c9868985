/*
 * Single Y axis plot control that recolours a trace's series from its data whenever the bound
 * sample collection is reset. After the base class builds the series, each series whose
 * ItemsSource is a sample collection and whose DataContext is a Trace gets a collection-change
 * handler. That handler is cached per trace Id so Dispose can later remove the same delegate. On a
 * Reset, the series for that trace takes the DotColor of its first real sample.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Linq;

using Mindscape.WpfElements.Charting;

using Normevex.CoreDisplay.ViewModels;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

using System.Windows;
using Normevex.Client.CMS.Controls;

namespace Normevex.CoreDisplay.Controls
{
    public class SingleAxisPlotControl : PlotControl, IDisposable
    {
        private readonly Dictionary<Guid, NotifyCollectionChangedEventHandler> seriesUpdateHandlers = new Dictionary<Guid, NotifyCollectionChangedEventHandler>();
        public SingleAxisPlotControl() : base()
        {
            HasMultipleYAxis = false;
        }
        protected override IList<DataSeries> CreateMindscapeSeries(Trace trace)
        {
            var seriesList = base.CreateMindscapeSeries(trace);
            foreach (var series in seriesList)
            {
                if (series.ItemsSource is ManualObservableCollection<DataSample>)
                {
                    var samples = (ManualObservableCollection<DataSample>)series.ItemsSource;
                    NotifyCollectionChangedEventHandler updateHandler = null;
                    if (series.DataContext is Trace)
                    {
                        var seriesTrace = (Trace)series.DataContext;
                        // Reusing the cached delegate for a trace Id keeps one delegate per trace,
                        // which is what lets -= in Dispose detach it.
                        if (!seriesUpdateHandlers.TryGetValue(seriesTrace.Id, out updateHandler))
                        {
                            updateHandler = updateHandler ?? ((sender, args) => { UpdateSeries(sender, args, seriesTrace.Id); });
                            seriesUpdateHandlers.Add(seriesTrace.Id, updateHandler);
                        }
                        samples.CollectionChanged += updateHandler;
                    }
                }
            }


            return seriesList;
        }
        public void Dispose()
        {
            // Only series still in Series are visited. Handlers are looked up by trace Id, and a
            // series whose trace has no cached handler is skipped.
            foreach (var series in Series)
            {
                if (series.ItemsSource is ManualObservableCollection<DataSample>)
                {
                    var samples = (ManualObservableCollection<DataSample>)series.ItemsSource;
                    NotifyCollectionChangedEventHandler updateHandler;
                    if (series.DataContext is Trace)
                    {
                        var seriesTrace = (Trace)series.DataContext;
                        if (seriesUpdateHandlers.TryGetValue(seriesTrace.Id, out updateHandler))
                        {
                            samples.CollectionChanged -= updateHandler;
                        }
                    }


                }
            }
        }
        private void UpdateSeries(object sender, NotifyCollectionChangedEventArgs args, Guid traceId)
        {
            //  If the event is a reset event, then update the brush for the series associated with the trace.
            var samples = sender as ManualObservableCollection<DataSample>;
            // Adds, removes and replacements are ignored; only Reset changes the brush.
            if (args.Action != NotifyCollectionChangedAction.Reset || samples == null)
            {
                return;
            }

            // Null and fabricated samples are skipped, so [fabricated, real with red DotColor]
            // turns the series red. An all-fabricated collection leaves the brush unchanged.
            var firstSample = samples.FirstOrDefault(ds => ds.IsNotNull() && !ds.IsFabricated);
            if (firstSample.IsNotNull())
            {
                // Only the first series whose Trace has the matching Id is recoloured; any others
                // sharing that Id keep their brush.
                var series = Series.FirstOrDefault(ds => ds.DataContext is Trace && ((Trace)ds.DataContext).Id == traceId);
                if (series.IsNotNull())
                {
                    series.SeriesBrush = firstSample.DotColor;
                }
            }
        }
    }
}
