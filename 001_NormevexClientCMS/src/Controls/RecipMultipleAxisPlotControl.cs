/*
 * Multi-axis plot control that keeps its series in step with the chart's trace collection. It
 * shows a second Y axis once one range exists and a third once two do. Removed traces leave the
 * primary range and lose their series, and a new primary trace with a different title displaces
 * the current primary one. Once loaded, it listens to its Container and, for RBVA containers,
 * recomputes each adiabatic trace from its matching pressure trace when indexed values change.
 */
using Arction.WPF.LightningChartUltimate.Axes;
using Mindscape.WpfElements.Charting;
using Mindscape.WpfElements.Charting.Axes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Normevex.Client.CMS.DataConverters;
using Normevex.Client.CMS.PlotFactory.Traces;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Container = Normevex.Core.Domain.CMS.Container;

namespace Normevex.Client.CMS.Controls
{
    public class RecipMultipleAxisPlotControl : PlotControl
    {
        public static readonly DependencyProperty ShowSecondAxisProperty = DependencyProperty.Register("ShowSecondAxis", typeof(bool), typeof(RecipMultipleAxisPlotControl), new UIPropertyMetadata(false));
        public static readonly DependencyProperty ShowThirdAxisProperty = DependencyProperty.Register("ShowThirdAxis", typeof(bool), typeof(RecipMultipleAxisPlotControl), new UIPropertyMetadata(true));

        public bool ShowSecondAxis
        {
            get => (bool)GetValue(ShowSecondAxisProperty);
            set => SetValue(ShowSecondAxisProperty, value);
        }

        public bool ShowThirdAxis
        {
            get => (bool)GetValue(ShowThirdAxisProperty);
            set => SetValue(ShowThirdAxisProperty, value);
        }

        public RecipMultipleAxisPlotControl()
        {
            // DataContext is read only in OnLoaded, so a Container assigned after loading is not
            // subscribed.
            HasMultipleYAxis = true;
            Loaded += OnLoaded;
        }

        protected override void OnChartTracesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                Log.It("Plot Control Collection Changed", () =>
                {
                    if (e.OldItems != null)
                    {
                        foreach (var i in e.OldItems)
                        {
                            var deleted = i as Trace;
                            // Primary range entries are matched by Name, not by reference, and
                            // only the first match is removed.
                            if (YPrimaryRange.traces.Any(t => t.Name == deleted.Name))
                            {
                                YPrimaryRange.Remove(YPrimaryRange.traces.FirstOrDefault(t => t.Name == deleted.Name));
                            }

                            DeleteMindscapeSeries(deleted);

                        }
                    }

                    if (e.NewItems != null)
                    {
                        foreach (var i in e.NewItems)
                        {
                            var newTrace = i as Trace;
                            var t = AxisRange.GetTraceTitle(newTrace);
                            // A primary trace whose axis title differs from the current primary
                            // range takes over. The series of the range's first trace is deleted
                            // and the range cleared. The new trace's series is then created while
                            // the range is empty, and the displaced trace is re-created after it.
                            if (newTrace.IsPrimary && !YPrimaryRange.NoTraces && YPrimaryRange.Title != t)
                            {
                                var trace = YPrimaryRange.traces.FirstOrDefault();
                                DeleteMindscapeSeries(trace);
                                YPrimaryRange.Clear();
                                CreateMindscapeSeries(newTrace);
                                CreateMindscapeSeries(trace);
                            }
                            else
                            {
                                CreateMindscapeSeries(newTrace);
                            }
                        }
                    }

                    // One range shows only the second axis; two or more show both.
                    ShowSecondAxis = Ranges.Count >= 1;
                    ShowThirdAxis = Ranges.Count >= 2;
                });
            }
            catch (Exception ex)
            {
                // Errors in the update are logged and swallowed, so the collection change raises
                // nothing to its sender.
                ex.Log("Traces collection changed");
            }
        }

        protected override AxisRange AddAlternateYAxes(Trace trace)
        {
            var result = base.AddAlternateYAxes(trace);
            // Refreshing the flags here keeps them current whenever a range is added through this
            // method, not only on collection changes.
            ShowSecondAxis = Ranges.Count >= 1;
            ShowThirdAxis = Ranges.Count >= 2;
            return result;
        }


        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var container = DataContext as Container;
            if (container != null)
            {
                container.PropertyChanged += OnContainerPropertyChanged;
            }
        }

        private void OnContainerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var container = sender as Container;
            // "Item[]" is the property name raised for indexer changes, so only indexer updates on
            // RBVA containers start the recalculation.
            if (container != null && e.PropertyName == "Item[]" && container.Type.HasFlag(PlotTypes.RBVA))
            {
                var timeSeriesDataList = new List<TimeSeriesData>();
                string postfixAdiabatic = AdiabaticPressureTraceFactory.GetPostfix();
                var adiabaticTraces = container.Traces.Where(t => t.Name.EndsWith(postfixAdiabatic)).ToList();
                var pressureTraces = container.Traces.Where(t => !t.Name.EndsWith(postfixAdiabatic)).ToList();
                foreach (var adiabaticTrace in adiabaticTraces)
                {
                    // The pressure trace is found by stripping the postfix with Replace, which
                    // removes every occurrence of it, not only the trailing one.
                    var pressureTrace = pressureTraces.FirstOrDefault(t => t.Name == adiabaticTrace.Name.Replace(postfixAdiabatic, string.Empty));
                    var adiabaticCurveConverter = adiabaticTrace.Converters.FirstOrDefault(c => c is AdiabaticCurveConverter);

                    if (adiabaticCurveConverter != null)
                    {
                        // NextSamples is filled with Clone() results of the pressure samples
                        // before Convert. Whatever it holds afterwards replaces the adiabatic
                        // trace's DataSamples.
                        var samples = pressureTrace.DataSamples.Select(x => x.Clone()).ToList();
                        adiabaticTrace.NextSamples = new List<DataSample>();
                        adiabaticTrace.NextSamples.AddRange(samples);
                        adiabaticCurveConverter.Convert(timeSeriesDataList, adiabaticTrace, container, container.Parent);
                        adiabaticTrace.DataSamples.Clear();
                        adiabaticTrace.DataSamples.AddRange(adiabaticTrace.NextSamples);
                        UpdateLabel(container, adiabaticTrace);
                    }
                }
            }
        }

        private void UpdateLabel(Normevex.Core.Domain.CMS.Container container, Trace adiabaticTrace)
        {
            var list = container.Label;
            foreach (var data in list)
            {
                // Label entries are matched by trace name, so every entry for that trace receives
                // the note.
                if (data.Trace.Name == adiabaticTrace.Name)
                {
                    data.Trace.Note = adiabaticTrace.Note;
                }
            }
            // The same list is assigned back to Label so its setter runs after the notes change.
            container.Label = list;
        }
    }
}
