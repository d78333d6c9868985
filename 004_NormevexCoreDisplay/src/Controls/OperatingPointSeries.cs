/*
 * Resamples data samples for a scatter chart series. Setting ItemsSourceUnfiltered detaches the
 * series from the previous collection, builds ItemsSource from the new one, and subscribes to its
 * changes, so every later change rebuilds the whole plotted list. Each build keeps only the newest
 * RawDataPointCount samples. Unless ScanTime is zero, it then interpolates them onto a grid of
 * ScanTime-millisecond points using GenerateEquidistantSamples and Floor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Mindscape.WpfElements.Charting;

namespace Normevex.CoreDisplay.Controls
{
    public class OperatingPointSeries : ScatterSeries
    {
        public ManualObservableCollection<DataSample> ItemsSourceUnfiltered
        {
            get { return (ManualObservableCollection<DataSample>)GetValue(ItemsSourceUnfilteredProperty); }
            set { SetValue(ItemsSourceUnfilteredProperty, value); }
        }

        public static readonly DependencyProperty ItemsSourceUnfilteredProperty =
            DependencyProperty.Register("ItemsSourceUnfiltered", typeof(ManualObservableCollection<DataSample>),
                   typeof(OperatingPointSeries), new UIPropertyMetadata(null, OnItemsSourceUnfilteredPropertyChanged));
       
        /// <summary>
        /// Maximum number of trailing samples kept before resampling; the constructor sets it to
        /// 100.
        /// </summary>
        public int RawDataPointCount { get; set; }
        /// <summary>
        /// Grid step in milliseconds; zero skips resampling and plots the samples unchanged.
        /// </summary>
        public int ScanTime { get; set; }

        public OperatingPointSeries()
        {
            this.RawDataPointCount = 100;
            this.ScanTime = 1000; 
        }

        private static void OnItemsSourceUnfilteredPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var oldCollection = e.OldValue as ManualObservableCollection<DataSample>;
            var oldSeries = d as OperatingPointSeries;
            if ((oldCollection != null) && (oldSeries != null))
            {
                oldCollection.CollectionChanged -= oldSeries.OnCollectionChanged;
            }

            var observableCollection = e.NewValue as ManualObservableCollection<DataSample>;
            if (observableCollection == null)
            {
                return;
            }

            var lpoSeries = d as OperatingPointSeries;
            if (lpoSeries == null)
            {
                return;
            }

            // Detaching first keeps the handler from being attached twice when the series is
            // already subscribed to this collection.
            observableCollection.CollectionChanged -= lpoSeries.OnCollectionChanged;
            lpoSeries.ItemsSource = lpoSeries.FilterAndInterpolate(observableCollection);
            observableCollection.CollectionChanged += lpoSeries.OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            var observableCollection = sender as ManualObservableCollection<DataSample>;
            this.ItemsSource = this.FilterAndInterpolate(observableCollection);
        }

        private List<DataSample> FilterAndInterpolate(ManualObservableCollection<DataSample> items)
        {
            if ((items == null) || (items.Count == 0))
            {
                return new List<DataSample>();
            }

            if (this.ScanTime == 0)
            {
                return items.ToList();
            }

            var sampleList = items.ToList();
            if (sampleList.Count > this.RawDataPointCount)
            {
                // Removes entries from the front and keeps the last RawDataPointCount: with 150
                // samples and a limit of 100, indices 0 to 49 are removed.
                sampleList.RemoveRange(0, sampleList.Count - this.RawDataPointCount);
            }

            var dataSamples = this.GenerateEquidistantSamples(sampleList, TimeSpan.FromMilliseconds(this.ScanTime));
            return dataSamples;
        }

        public List<DataSample> GenerateEquidistantSamples(List<DataSample> source, TimeSpan step)
        {
            if (source.Count < 2)
            {
                return source.ToList();
            }

            var result = new List<DataSample>();

            // The bracketing test below assumes samples in ascending time order. current starts on
            // the step boundary at or before the first sample and advances before each test. With
            // a 1000 ms step and a first sample at 12.4 s, the first grid point is 13 s.
            DateTime current = Floor(source.First().DateTime, step);//start of equidistant list

            // The loop ends after the first grid point at or past the last sample. That point
            // yields a sample only if it equals the last sample's time.
            while (current < source.Last().DateTime)
            {
                current = current.Add(step);

                // Each adjacent pair whose inclusive interval contains current adds one
                // interpolated sample, so a grid point equal to an interior sample time matches
                // two pairs.
                for (int i = 0; i < (source.Count - 1); i++)
                {
                    var sample = source[i];
                    var nextSample = source[i + 1];

                    if ((current >= sample.DateTime) && (current <= nextSample.DateTime))
                    {
                        var newSample = PointInterpolater.InterpolateBaseOnTime(sample, nextSample, current);
                        result.Add(newSample);
                    }
                }
            }
            return result;
        }

        private DateTime Floor(DateTime d, TimeSpan delta)
        {
            // Integer division truncates to whole steps counted from tick zero; the new DateTime
            // has DateTimeKind.Unspecified.
            long factor = d.Ticks / delta.Ticks;
            return new DateTime(factor * delta.Ticks);
        }
    }
}
