/*
 * Draws traces as a chart in which bar-style traces become clustered bar series and every other
 * style becomes a step line, through the series factory the multi-axis base class calls for each
 * trace. A trace counts as an overlay when its NameId contains "Overlay". Overlays get an opaque
 * light blue brush and their own bar width, while other bars are blue at 0.4 opacity. The two
 * bar-width properties push changed values into the series already in Series, and new series read
 * the same values when they are created.
 */
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Mindscape.WpfElements.Charting;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Normevex.Core.Client.Helpers;
using System;
using Normevex.CoreDisplay.Controls;
using LineStyle = Normevex.Core.Domain.CMS.LineStyle;

namespace Normevex.Client.CMS.Controls
{
	public class BarPlotControl : MultipleAxisPlotControl
	{
		public static readonly DependencyProperty BarSizeFactorProperty = DependencyProperty.Register("BarSizeFactor", typeof(double), typeof(BarPlotControl), new PropertyMetadata((double)1, OnBarSizeFactor));

		private static void OnBarSizeFactor(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Only bar series of non-overlay traces are updated, so overlay bars keep the width
			// set by BarSizeFactorOverlay.
			if (d is BarPlotControl control && e.NewValue is double value)
			{
				foreach (var series in control.Series)
				{
					if (series.DataContext is Trace trace && !trace.NameId.Contains("Overlay") && series is BarSeries barSeries)
					{
						barSeries.BarSizeFactor = value;
					}
				}
			}
		}

		public double BarSizeFactor
		{
			get { return (double)GetValue(BarSizeFactorProperty); }
			set { SetValue(BarSizeFactorProperty, value); }
		}

		/// <summary>
		/// Width factor for overlay bars defaults to 0.3, so overlays draw narrower than other
		/// bars, whose default is 1.
		/// </summary>
		public static readonly DependencyProperty BarSizeFactorOverlayProperty = DependencyProperty.Register("BarSizeFactorOverlay", typeof(double), typeof(BarPlotControl), new PropertyMetadata(0.3, OnBarSizeFactorOverlay));

		private static void OnBarSizeFactorOverlay(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is BarPlotControl control && e.NewValue is double value)
			{
				foreach (var series in control.Series)
				{
					if (series.DataContext is Trace trace && trace.NameId.Contains("Overlay"))
					{
						((BarSeries)series).BarSizeFactor = value;
					}
				}
			}
		}

		public double BarSizeFactorOverlay
		{
			get { return (double)GetValue(BarSizeFactorOverlayProperty); }
			set { SetValue(BarSizeFactorOverlayProperty, value); }
		}

		public BarPlotControl()
		{
			// Each control gets its own ranges collection and primary range object instead of
			// sharing one instance across controls.
			SetValue(RangesProperty, new ObservableCollection<AxisRange>());
			SetValue(YPrimaryRangeProperty, new AxisRange());

			Focusable = true; ;
			ClipToBounds = false;
			ZoomMode = ZoomMode.None;
		}

		protected override IList<DataSeries> CreateMindscapeSeries(Trace trace)
		{
			return new List<DataSeries>()
			{
				CreateSingleMindscapeSeries(trace, (LineStyle)trace.LineStyle)
			};
		}

		private DataSeries CreateSingleMindscapeSeries(Trace trace, LineStyle lineStyle)
		{
			if (trace == null)
				return null;

			// A zero color with zero opacity is only logged, and the series is still built.
			if (trace.LineColor == 0L && trace.Opacity == 0)
				Normevex.Core.Log.AtError("Plot control setting line series to a null color");
			AxisRange alternateRange = AddAlternateYAxes(trace);

			DataSeries dataSeries;
			if (lineStyle == LineStyle.Bar)
			{
				var isOverlay = trace.NameId.Contains("Overlay");
				dataSeries = new BarSeries
				{
					BarRenderingMode = BarRenderingMode.Clustered,
					SelectionMode = DataPointSelectionMode.Nearest,
					Focusable = true,
					BarSizeFactor = isOverlay ? BarSizeFactorOverlay : BarSizeFactor,
					YAxisTitle = alternateRange.Title,
					SeriesBrush = GetColor(isOverlay),
					Title = string.Empty
				};
				// GetColor returns a new brush on every call, so setting opacity here changes only
				// this series.
				dataSeries.SeriesBrush.Opacity = isOverlay ? 1 : 0.4;
			}
			else
			{
				var style = new Style(typeof(Path), GetLineStyle());
				style.Setters.Add(new Setter(Path.StrokeThicknessProperty, 1.5));

				// Limit traces override the trace brush: alert limits draw gold, then danger
				// limits red, and a trace flagged as both draws gold.
				dataSeries = new StepSeries
				{
					LineStyle = style,
					SeriesBrush = trace.IsAlertLimit ? Brushes.Gold : trace.IsDangerLimit ? Brushes.Red : trace.Brush,
				};
			}

			SetupBindings(dataSeries, trace, "DataSamples");

			return dataSeries;
		}

		SolidColorBrush GetColor(bool isOverlay)
		{
			if (!isOverlay)
				return new SolidColorBrush(Colors.Blue);

			return new SolidColorBrush(Colors.LightBlue);
		}
	}
}
