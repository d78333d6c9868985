/*
 * Turns a bound collection of data samples into the scatter series' ItemsSource, and rebuilds it
 * whenever that collection raises CollectionChanged. With a nonzero ScanTime, only the newest
 * RawDataPointCount samples are kept, then resampled at times that are whole multiples of ScanTime
 * by interpolating between neighbours. With ScanTime zero the samples are used as they are. When
 * at least two samples span some time, each sample's Description is then overwritten with an
 * opacity that rises from 0.4 for the oldest to 1 for the newest.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Mindscape.WpfElements.Charting;
using Normevex.Core.Extensions;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client;

namespace Normevex.Client.CMS.Controls
{
	public class OperatingPointSeries : ScatterSeries
	{
		public ManualObservableCollection<DataSample> ItemsSourceUnfiltered
		{
			get { return (ManualObservableCollection<DataSample>)GetValue(ItemsSourceUnfilteredProperty); }
			set { SetValue(ItemsSourceUnfilteredProperty, value); }
		}

		public static readonly DependencyProperty ItemsSourceUnfilteredProperty = DependencyProperty.Register("ItemsSourceUnfiltered", typeof(ManualObservableCollection<DataSample>), typeof(OperatingPointSeries), new UIPropertyMetadata(null, OnItemsSourceUnfilteredPropertyChanged));

		public int RawDataPointCount { get; set; }
		public int ScanTime { get; set; }

		public OperatingPointSeries()
		{
			this.RawDataPointCount = 100;
			ScanTime = 1000;
		}

		private static void OnItemsSourceUnfilteredPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue is ManualObservableCollection<DataSample> oldCollection && d is OperatingPointSeries oldSeries)
				oldCollection.CollectionChanged -= oldSeries.OnCollectionChanged;

			var newCollection = e.NewValue as ManualObservableCollection<DataSample>;
			if (newCollection == null) return;

			var series = d as OperatingPointSeries;
			if (series == null) return;

			// Removing the handler before adding it keeps a collection that is set again from
			// getting the handler twice.
			newCollection.CollectionChanged -= series.OnCollectionChanged;
			series.ItemsSource = series.FilterAndInterpolate(newCollection);
			newCollection.CollectionChanged += series.OnCollectionChanged;
		}

		private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
		{
			var collection = sender as ManualObservableCollection<DataSample>;
			this.ItemsSource = FilterAndInterpolate(collection);
		}

		private List<DataSample> FilterAndInterpolate(ManualObservableCollection<DataSample> items)
		{
			if (items == null || items.Count == 0)
				return new List<DataSample>();

			if (ScanTime == 0)
			{ 
				// In this case the opacity is written onto the caller's own sample objects.
				AddOpacity(items);
				return items.ToList();
			}

			var copyOfItems = items.ToList();
			// Drops the oldest entries: with 150 samples and the default of 100, the first 50 are
			// removed.
			if (copyOfItems.Count > RawDataPointCount)
				copyOfItems.RemoveRange(0, copyOfItems.Count - RawDataPointCount);
			
			var copyOfItemsUnfiltered = GenerateEquidistantSamples(copyOfItems, TimeSpan.FromMilliseconds(ScanTime));
			AddOpacity(copyOfItemsUnfiltered);
			return copyOfItemsUnfiltered;
		}

		private void AddOpacity(IList<DataSample> samples)
		{
			if (samples.Count(x => x != null) < 2)
				return;

			// Null entries are skipped, so the range runs from the first to the last non-null
			// sample.
			int beginIndex = samples.IndexOf(samples.First(x => x != null));
			int endIndex = samples.IndexOf(samples.Last(x => x != null));

			long tickBegin = samples[beginIndex].DateTime.Ticks;
			long tickEnd = samples[endIndex].DateTime.Ticks;
			long delta = tickEnd - tickBegin;
			// If all samples fall at one instant, the division would be by zero, so no opacity is
			// set.
			if (delta == 0)
				return;

			for (int i = beginIndex; i <= endIndex; i++)
			{	
				if (samples[i] != null)
				{
					double opacity = 0.4 + 0.6 * (samples[i].DateTime.Ticks - tickBegin) / delta;
					// 0.6 = 1 - minOpacity 
					// 0.4 is the minimum opacity
					// 0 percent of the timespan between first and last the opacity is 0.4.
					samples[i].Description = opacity;
				}
			}
		}

		// Create DataPoints with dates that are a multiple of a step
		// Since we then want all series from different sensors to line up
		public List<DataSample> GenerateEquidistantSamples(List<DataSample> source, TimeSpan step)
		{
			if (source.Count < 2)
				return source.ToList();

			var copyOfTarget = new List<DataSample>();
			
			var start = Floor(source.First().DateTime, step);
			// The step is added before interpolating, so the floored start itself is never
			// emitted. For example, with a step of 1000 ms, a first sample at 10.75 s and a last
			// at 13.2 s, start floors to 10 s and points are made at 11, 12 and 13 s. The next
			// time, 14 s, matches no pair and ends the loop.
			while (start < source.Last().DateTime)
			{
				start = start.Add(step);
				for (int i = 0; i < source.Count - 1; i ++)
				{
					var a = source[i];
					var b = source[i + 1];
					if (start >= a.DateTime && start <= b.DateTime)
					{
						var interpolated = PointInterpolater.InterpolateBaseOnTime(a, b, start);
						copyOfTarget.Add(interpolated);
					}
				}
			}
			return copyOfTarget;
		}

		private DateTime Floor(DateTime d, TimeSpan delta)
		{
			// Integer division truncates the ticks down to a whole multiple of the step.
			var ticks = d.Ticks / delta.Ticks;
			return new DateTime(ticks * delta.Ticks);
		}
	}
}
