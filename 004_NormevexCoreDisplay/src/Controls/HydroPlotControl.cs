/*
 * Draws the per-pole sample values of a container's traces as a polar chart with LightningChart.
 * It adds one sector and one label marker per pole, limit rings, sensor markers and a pole cursor
 * the user can select. Samples arrive through collection-changed events, either on DataSamples or
 * on each trace's DataSamples. Those requests go into a concurrent queue that ProcessDataTask
 * drains, and each request it takes rebuilds the whole chart on the UI thread through
 * CreatePlotSeries. Amplitudes are drawn inverted against the axis maximum, so a zero sample sits
 * on the outer rim and larger values move toward the centre. The chart is only added and
 * configured on Loaded, and Unloaded detaches the container, trace and collection handlers and
 * disposes the chart and the task.
 */
namespace Normevex.CoreDisplay.Controls
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Linq;
	using Arction.WPF.LightningChartUltimate;
	using Arction.WPF.LightningChartUltimate.Annotations;
	using Arction.WPF.LightningChartUltimate.Axes;
	using Arction.WPF.LightningChartUltimate.EventMarkers;
	using Arction.WPF.LightningChartUltimate.SeriesPolar;
	using Arction.WPF.LightningChartUltimate.Views.ViewPolar;
	using Normevex.Core;
	using Normevex.Core.Client;
	using Normevex.Core.Domain.CMS;
	using Normevex.Core.Extensions;
	using Normevex.CoreDisplay.Controls.ThreeD;
	using Normevex.CoreDisplay.Extensions;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;
	using Container = Normevex.Core.Domain.CMS.Container;

	public class HydroPlotControl : Grid, IHydroHost
	{
		public enum PlotTypeId
		{
			AirGap,
			MagnetFlux
		}

		public const float FontSize = 7.0f;

		public LightningChartUltimate LightningChart;

		public static readonly RoutedUICommand ThreeDPlotClosed = new RoutedUICommand("ThreeDPlotClosed", "ThreeDPlotClosed", typeof(HydroPlotControl));
		/// <summary>
		/// Receives the axis maximum after each scale change in SetScaleAmplitudes, for both manual
		/// and automatic scaling.
		/// </summary>
		public static readonly DependencyProperty FullScaleProperty = DependencyProperty.Register("FullScale", typeof (double), typeof (HydroPlotControl), new PropertyMetadata(0.0));

		/// <summary>
		/// Built in the constructor as an AirGapCursor over this control; UpdateCursorLabel reads
		/// its current position to fill Container.Label.
		/// </summary>
		private readonly IHydroCursor cursor;

		/// <summary>
		/// Pending redraw requests. The flag is true for clear or refresh requests raised by
		/// property changes and false for appended samples, but ProcessDataNow only checks the
		/// tuple for null before it rebuilds.
		/// </summary>
		private readonly ConcurrentQueue<Tuple<bool, List<DataSample>>> dataQueue = new ConcurrentQueue<Tuple<bool, List<DataSample>>>();
		private readonly ResetTask setDisplay;
		private readonly Color selectedColor = Colors.GreenYellow;
		public static readonly DependencyProperty DataSamplesProperty = DependencyProperty.Register("DataSamples", typeof (ObservableCollection<DataSample>), typeof (HydroPlotControl), new PropertyMetadata(null, OnDataSamples));
		public static readonly DependencyProperty FillProperty = DependencyProperty.Register("Fill", typeof (SolidColorBrush), typeof (HydroPlotControl), new PropertyMetadata(Brushes.White));
		public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof (SolidColorBrush), typeof (HydroPlotControl), new PropertyMetadata(Brushes.Black, OnForeground));
		public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof (object), typeof (HydroPlotControl), new UIPropertyMetadata(OnLabelChanged));
		public static readonly DependencyProperty AutoScaleProperty = DependencyProperty.Register("AutoScale", typeof (bool), typeof (HydroPlotControl), new UIPropertyMetadata(OnAutoScaleChanged));
		public static readonly DependencyProperty RotationClockwiseProperty = DependencyProperty.Register("RotationClockwise", typeof (bool), typeof (HydroPlotControl), new UIPropertyMetadata(OnRotationClockwiseChanged));
		public static readonly DependencyProperty ShowPoleProperty = DependencyProperty.Register("ShowPole", typeof (bool), typeof (HydroPlotControl), new UIPropertyMetadata(OnShowPoleChanged));
		public static readonly DependencyProperty ManualMaximumAmplitudeProperty = DependencyProperty.Register("ManualMaximumAmplitude", typeof (double), typeof (HydroPlotControl), new UIPropertyMetadata(OnManualMaximumAmplitudeChanged));
		public static readonly DependencyProperty ManualMinimumAmplitudeProperty = DependencyProperty.Register("ManualMinimumAmplitude", typeof (double), typeof (HydroPlotControl), new UIPropertyMetadata());
        private readonly Color minPoleColor = Colors.Crimson;
		private readonly Color maxPoleColor = Colors.DarkOrange;
		private readonly Color dangerColor = Colors.Red;
		private readonly Color alertColor = Colors.Gold;
		private bool chartCreated;
		/// <summary>
		/// The two data bounds start at opposite extremes, so the first comparison in
		/// SetScaleAmplitudes always sees the axis as different from them.
		/// </summary>
		private double yAxisDataMaximum = double.MinValue;
		private double yAxisDataMinimum = double.MaxValue;
		/// <summary>
		/// Last applied axis maximum. SetScaleAmplitudes returns it unchanged when no rescale is
		/// needed.
		/// </summary>
		private double yCurrentMaximum = 0.1;
		private Container label;
		private bool isAutoScale;
		/// <summary>
		/// Index into ViewPolar.Sectors. Sector i is built for pole index i, so this is also the
		/// pole index.
		/// </summary>
		private int selectedPole;
		private Color foreground = Colors.White;

		/// <summary>
		/// Pole count is the sample count of the first active line trace that has any samples. For
		/// example, if the first active trace is empty and the second has 8 samples, the count is
		/// 8. It is 0 when no active line trace has samples, and CreatePlotSeries then skips all
		/// pole drawing.
		/// </summary>
		private int Poles
		{
			get
			{
				foreach (var trace in Traces)
				{
					if (trace.DataSamples.Count > 0)
						return trace.DataSamples.Count;
				}
				return 0;
			}
		}

		public double FullScale
		{
			get { return (double) GetValue(FullScaleProperty); }

			set { SetValue(FullScaleProperty, value); }
		}

		public ObservableCollection<DataSample> DataSamples
		{
			get { return (ObservableCollection<DataSample>) GetValue(DataSamplesProperty); }

			set { SetValue(DataSamplesProperty, value); }
		}

		/// <summary>
		/// Subscribes the newly assigned collection so added items are queued and a Reset clears
		/// the plot. A null collection subscribes nothing.
		/// </summary>
		private static void OnDataSamples(object sender, DependencyPropertyChangedEventArgs args)
		{
			try
			{
				var chart = sender as HydroPlotControl;
				if (chart == null || chart.DataSamples == null)
					return;
				chart.DataSamples.CollectionChanged += chart.samples_CollectionChanged;
			}
			catch (Exception e)
			{
				e.Log("failed to replace data samples");
			}
		}

		/// <summary>
		/// The handler is removed from the old container before the new one is stored. When the
		/// control is not yet loaded the wiring is left to HydroPlotControl_Loaded. The
		/// minus-then-plus pair keeps a single subscription, and the synthetic "Label" change
		/// rewires the trace handlers before ClearPlot queues a rebuild.
		/// </summary>
		private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			try
			{
				var chart = d as HydroPlotControl;
				if (chart != null)
				{
					var oldContainer = e.OldValue as Container;
					if (oldContainer != null)
						oldContainer.PropertyChanged -= chart.ContainerOnPropertyChanged;
					chart.label = (Container)e.NewValue;
					if (chart.IsLoaded && chart.label != null)
					{
						chart.label.PropertyChanged -= chart.ContainerOnPropertyChanged;
						chart.label.PropertyChanged += chart.ContainerOnPropertyChanged;
						chart.ContainerOnPropertyChanged(chart.label, new PropertyChangedEventArgs("Label"));
						chart.ClearPlot();
					}
				}
			}
			catch (Exception ex)
			{
				ex.Log(ex.Message);
			}
		}

		/// <summary>
		/// The field is set before SetScaleAmplitudes because that method reads isAutoScale rather
		/// than the dependency property.
		/// </summary>
		private static void OnAutoScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			try
			{
				var chart = d as HydroPlotControl;
				if (chart != null)
				{
					chart.isAutoScale = (bool)e.NewValue;
					chart.SetScaleAmplitudes(false);
					chart.ProcessDataNow(Tuple.Create(true, new List<DataSample>()));
				}
			}
			catch (Exception ex)
			{
				ex.Log(ex.Message);
			}
		}

		/// <summary>
		/// Any change rebuilds the chart, because CreatePlotSeries reads RotationClockwise for both
		/// axis direction and angle origin.
		/// </summary>
		private static void OnRotationClockwiseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			try
			{
				var chart = d as HydroPlotControl;
				chart.ProcessDataNow(Tuple.Create(true, new List<DataSample>()));
			}
			catch (Exception ex)
			{
				ex.Log(ex.Message);
			}
		}

		/// <summary>
		/// Any change rebuilds, which sets the visibility of the point-only series from ShowPole.
		/// </summary>
		private static void OnShowPoleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			try
			{
				var chart = d as HydroPlotControl;
				chart.ProcessDataNow(Tuple.Create(true, new List<DataSample>()));
			}
			catch (Exception ex)
			{
				ex.Log(ex.Message);
			}
		}

		/// <summary>
		/// Forcing the manual path applies the new maximum even when the axis already matches it.
		/// </summary>
		private static void OnManualMaximumAmplitudeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			try
			{
				var chart = d as HydroPlotControl;
				if (chart != null)
				{
					chart.SetScaleAmplitudes(true);
					chart.ProcessDataNow(Tuple.Create(true, new List<DataSample>()));
				}
			}
			catch (Exception ex)
			{
				ex.Log(ex.Message);
			}
		}

		/// <summary>
		/// A Reset queues an empty clear request. Otherwise the added items are cast to DataSample,
		/// and an item of another type becomes null in the list. Removals and other actions without
		/// NewItems are ignored.
		/// </summary>
		private void samples_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			try
			{
				if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
				{
					ClearPlot();
				}
				else if (e.NewItems != null)
				{
					var datum = new List<DataSample>();
					foreach (var item in e.NewItems)
					{
						datum.Add(item as DataSample);
					}
					QueueProcessData(new Tuple<bool, List<DataSample>>(false, datum));
				}
			}
			catch (Exception ex)
			{
				ex.Log("failed to add data samples");
			}
		}

		public SolidColorBrush Fill
		{
			get { return (SolidColorBrush) GetValue(FillProperty); }

			set { SetValue(FillProperty, value); }
		}

		public SolidColorBrush Foreground
		{
			get { return (SolidColorBrush)GetValue(ForegroundProperty); }

			set { SetValue(ForegroundProperty, value); }
		}

		/// <summary>
		/// The cached color is read when axis labels and markers are built, so a change shows only
		/// after the next rebuild.
		/// </summary>
		private static void OnForeground(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var chart = d as HydroPlotControl;
			var value = e.NewValue as SolidColorBrush;
            if (chart != null && value != null)
                chart.foreground = value.Color;
		}

		public ResetTask ProcessDataTask { get; private set; }

		public object Label
		{
			get { return GetValue(LabelProperty); }
			set { SetValue(LabelProperty, value); }
		}

		/// <summary>
		/// Without a label, each read returns a fresh default Container holding one new Trace.
		/// Nothing written to that default object is kept between reads.
		/// </summary>
		public Container Container
		{
			get { return label ?? new Container {Traces = new ObservableCollection<Trace> {new Trace()}}; }
			set { label = value; }
		}

		public bool AutoScale
		{
			get { return (bool)GetValue(AutoScaleProperty); }
			set { SetValue(AutoScaleProperty, value); }
		}
		
		public bool RotationClockwise
		{
			get { return (bool)GetValue(RotationClockwiseProperty); }
			set { SetValue(RotationClockwiseProperty, value); }
		}

		public bool ShowPole
		{
			get { return (bool)GetValue(ShowPoleProperty); }
			set { SetValue(ShowPoleProperty, value); }
		}


		private void ClearPlot()
		{
			QueueProcessData(Tuple.Create(true, new List<DataSample>()));
		}

		/// <summary>
		/// Only the first polar axis is scaled. A maximum of exactly 0 becomes 0.1, so the axis
		/// keeps a non-zero span.
		/// </summary>
		private void SetAxisMinimumMaximum(double minimum, double maximum)
		{
			if (!LightningChart.ViewPolar.Axes.Any()) return;
			if (maximum == 0)
			{
				LightningChart.ViewPolar.Axes[0].MaxAmplitude = .1;
			}
			else
			{
				LightningChart.ViewPolar.Axes[0].MaxAmplitude = maximum;
			}
			LightningChart.ViewPolar.Axes[0].MinAmplitude = minimum;
		}

		/// <summary>
		/// Applies ManualMinimumAmplitude and ManualMaximumAmplitude to the axis and returns the
		/// maximum through the out parameter, then queues a full rebuild on the UI thread.
		/// </summary>
		private void ManualScaleAmplitude(out double yAmplitude)
		{
			LightningChart.BeginUpdate();
			LightningChart.ActiveView = Arction.WPF.LightningChartUltimate.ActiveView.ViewPolar;
			yAmplitude = ManualMaximumAmplitude;
			SetAxisMinimumMaximum(ManualMinimumAmplitude, yAmplitude);
			LightningChart.EndUpdate();
			UI.Update(CreatePlotSeries);
		}

		/// <summary>
		/// With no samples, the manual maximum is used. Otherwise the value is three times the
		/// larger of the largest sample and the largest limit, and the minimum is fixed at 0. For
		/// example, a largest sample of 0.8 and a danger limit of 1.2 give 3.6.
		/// </summary>
		private void AutoScaleAmplitude(out double yAmplitude)
		{
			LightningChart.BeginUpdate();
			LightningChart.ActiveView = Arction.WPF.LightningChartUltimate.ActiveView.ViewPolar;
			var maxSample = GetMaxSample();
			if (maxSample.IsNull() || maxSample.Item1.IsNull())
			{
				yAmplitude = ManualMaximumAmplitude;
			}
			else
			{
				yAmplitude = GetAutoMaxAmplitude(Math.Max(maxSample.Item1.Double, GetMaxLimit()));
			}
			SetAxisMinimumMaximum(0, yAmplitude);
			LightningChart.EndUpdate();
			UI.Update(CreatePlotSeries);
		}

		/// <summary>
		/// Only the first sample of each active alert or danger trace is read as its limit. The
		/// result is never below 0, so with no limits it is 0.
		/// </summary>
		private double GetMaxLimit()
		{
			double max = 0;
			foreach (var trace in LimitTraces)
			{
				if (trace.DataSamples.Count > 0)
				{
					if (trace.DataSamples[0].Double > max)
						max = trace.DataSamples[0].Double;
				}
			}
			return max;
		}

		private double GetAutoMaxAmplitude(double maxSample)
		{
			return maxSample * 3;
		}

		public double ManualMaximumAmplitude
		{
			get { return (double)GetValue(ManualMaximumAmplitudeProperty); }
			set { SetValue(ManualMaximumAmplitudeProperty, value); }
		}

		public double ManualMinimumAmplitude
		{
			get { return (double)GetValue(ManualMinimumAmplitudeProperty); }
			set { SetValue(ManualMinimumAmplitudeProperty, value); }
		}

		/// <summary>
		/// Only active line traces are drawn as profiles or poles, and they drive Poles and the min
		/// and max search.
		/// </summary>
		public List<Trace> Traces
		{
			get { return Container.Traces.Where(x => x.Active && x.IsLine).ToList(); }
		}

		/// <summary>
		/// Alert traces come before danger traces, so danger rings are added to the chart after
		/// alert rings.
		/// </summary>
		public List<Trace> LimitTraces
		{
			get
			{
				var lTraces = new List<Trace>();
				lTraces.AddRange(Container.Traces.Where(x => x.Active && x.IsAlertLimit));
				lTraces.AddRange(Container.Traces.Where(x => x.Active && x.IsDangerLimit));
				return lTraces;
			}
		}

		/// <summary>
		/// Unlike Traces and LimitTraces, this list and SortedTraces include inactive traces.
		/// </summary>
		public List<Trace> AllTraces
		{
			get { return Container.Traces.Where(x => x.IsLine || x.IsDangerLimit || x.IsAlertLimit).ToList(); }
		}

		public List<Trace> SortedTraces
		{
			get
			{
				var sortedTraces = new List<Trace>();
				sortedTraces.AddRange(Container.Traces.Where(x => x.IsLine));
				sortedTraces.AddRange(Container.Traces.Where(x => x.IsAlertLimit));
				sortedTraces.AddRange(Container.Traces.Where(x => x.IsDangerLimit));
				return sortedTraces;
			}
		}

		/// <summary>
		/// Each sample of this trace is drawn as a sensor marker, and its Double value is used as
		/// the angle.
		/// </summary>
		private Trace SensorTrace
		{
			get { return Container.Traces.FirstOrDefault(x => x.IsChannelMarker); }
		}

		public SectorObservableCollection Sectors { get { return LightningChart.ViewPolar.Sectors; } }

		public PolarEventMarkerObservableCollection Markers { get { return LightningChart.ViewPolar.Markers; } }

		/// <summary>
		/// Strict comparison keeps the first of equal samples, and NaN values are never chosen.
		/// With no samples the tuple holds a null sample, an empty name and a null trace.
		/// </summary>
		public Tuple<DataSample, string, Trace> GetMinSample()
		{
			var min = double.MaxValue;
			DataSample minSample = null;
			string name = string.Empty;
			Trace minTrace = null;
			foreach (var trace in Traces)
			{
				foreach (var dataSample in trace.DataSamples)
				{
					if (dataSample.Double < min)
					{
						min = dataSample.Double;
						minSample = dataSample;
						name = dataSample.Description.IsNotNull() ? dataSample.Description.ToString() : "";
						minTrace = trace;
					}
				}
			}
			return Tuple.Create(minSample, name, minTrace);
		}

		/// <summary>
		/// Mirrors GetMinSample with the largest value. The null sample returned when no samples
		/// exist is what AutoScaleAmplitude checks for.
		/// </summary>
		public Tuple<DataSample, string, Trace> GetMaxSample()
		{
			var max = double.MinValue;
			string name = string.Empty;
			DataSample maxSample = null;
			Trace maxTrace = null;
			foreach (var trace in Traces)
			{
				foreach (var dataSample in trace.DataSamples)
				{
					if (dataSample.Double > max)
					{
						max = dataSample.Double;
						maxSample = dataSample;
						name = dataSample.Description.IsNotNull() ? dataSample.Description.ToString() : "";
						maxTrace = trace;
					}
				}
			}
			return Tuple.Create(maxSample, name, maxTrace);
		}

		public int GetSelectedPoleIndex()
		{
			return selectedPole;
		}

		/// <summary>
		/// Fires ProcessData through ProcessDataTask. The chart itself is created here but only
		/// added to Children and configured in HydroPlotControl_Loaded.
		/// </summary>
		public HydroPlotControl()
		{
			try
			{
				cursor = new AirGapCursor(this);
				ProcessDataTask = new ResetTask(ProcessData, () => {}, 250);
				LightningChart = new LightningChartUltimate("LIGHTNINGCHART_LICENSE_KEY")
									 {
										 ChartRenderOptions =
										 {
											 FontsQuality = FontsRenderingQuality.Regular4x
										 },
										 ChartName = "Hydro"
									 };

				//set up colors from status codes in resource control
				if (UI.MainControl != null)
				{
					// Resources found on the main control replace the default colors. The
					// selected, min and max entries are read as Color values, while the danger and
					// alert entries are read as SolidColorBrush and their color is taken.
					if (UI.MainControl.FindResource("selectedSectorBrush").IsNotNull())
					{
						selectedColor = (Color)UI.MainControl.FindResource("selectedSectorBrush");
					}
					if (UI.MainControl.FindResource("minPoleColorBrush").IsNotNull())
					{
						minPoleColor = (Color)UI.MainControl.FindResource("minPoleColorBrush");
					}
					if (UI.MainControl.FindResource("maxPoleColorBrush").IsNotNull())
					{
						maxPoleColor = (Color)UI.MainControl.FindResource("maxPoleColorBrush");
					}
					if (UI.MainControl.FindResource("dangerBrush").IsNotNull())
					{
						dangerColor = ((SolidColorBrush)UI.MainControl.FindResource("dangerBrush")).Color;
					}

					if (UI.MainControl.FindResource("alertBrush").IsNotNull())
					{
						alertColor = ((SolidColorBrush)UI.MainControl.FindResource("alertBrush")).Color;
					}
				}

				Unloaded += HydroPlotControl_Unloaded;
				Loaded += HydroPlotControl_Loaded;
				KeyDown += HydroPlotControl_KeyDown;
				SizeChanged += (sender, e) => HydroPlotControlSizeChanged(sender);

				LightningChart.Name = string.Empty;
				LightningChart.Title.Text = string.Empty;

				// A null request returns at once in ProcessDataNow, so nothing is drawn during
				// construction.
				ProcessDataNow(null);
			}
			catch (Exception e)
			{
				e.Log("HydroPlotControl Constructor Failed");
			}
		}

		/// <summary>
		/// Removes all series, sectors, annotations and markers but keeps the axes, which
		/// CreatePlotSeries reconfigures.
		/// </summary>
		public void ClearAll()
		{
			UI.Update(() =>
			{
				LightningChart.SuspendLayout(() =>
				{
					LightningChart.ViewPolar.PointLineSeries.Clear();
					LightningChart.ViewPolar.Sectors.Clear();
					LightningChart.ViewPolar.Annotations.Clear();
					LightningChart.ViewPolar.Markers.Clear();
				});
			});
		}

		/// <summary>
		/// The tuple is only checked for null. Every other request rebuilds the whole chart from
		/// Container's traces on the UI thread, whatever samples it carries.
		/// </summary>
		public void ProcessDataNow(Tuple<bool, List<DataSample>> clearSamples)
		{
			if (clearSamples == null)
				return;
			try
			{
				UI.Update(CreatePlotSeries);
			}
			catch (Exception e)
			{
				e.Log("Process data failed");
			}
		}

		/// <summary>
		/// Picks the point-only pole series. Their point arrays are the raw pole arrays of sample
		/// count plus one, while profile series hold interpolated arcs and limit series hold 720
		/// points. It requires at least one active line trace.
		/// </summary>
		public List<PointLineSeriesPolar> GetPoleSeries()
		{
			var series = new List<PointLineSeriesPolar>();
			foreach (var serie in LightningChart.ViewPolar.PointLineSeries)
			{
				if (serie.Points.Length == Traces.First().DataSamples.Count + 1)
				{
					series.Add(serie);
				}
			}
			return series;
		}

		/// <summary>
		/// Drains every pending request. Each request schedules a separate full rebuild.
		/// </summary>
		private void ProcessData()
		{
			Tuple<bool, List<DataSample>> datum = null;
			while (dataQueue.TryDequeue(out datum))
			{
				ProcessDataNow(datum);
			}
		}

		/// <summary>
		/// Uses integer division for the sector width. For 8 poles the width is 45 and sector 1
		/// spans 23 to 67 degrees; for 7 poles it is 51, so the seven sectors span 357 degrees.
		/// </summary>
		private void CreateSectors(AxisPolar axis)
		{
			LightningChart.ViewPolar.Sectors.Clear();
			var sectorAngle = 360 / Poles;
			for (var i = 0; i < Poles; i++)
			{
				var sector = new Sector(LightningChart.ViewPolar, axis);

				// Holds the smallest valid sample at index i across traces, and that sample
				// becomes the sector's tag for the hover handlers.
				var maxSample = double.MaxValue;
				foreach (var trace in Traces)
				{
					// Traces without a sample at index i are skipped.
					if (trace.DataSamples.Count > i && !double.IsNaN(trace.DataSamples[i].Double) && trace.DataSamples[i].Double < maxSample)
					{
						maxSample = trace.DataSamples[i].Double;
						sector.Tag = trace.DataSamples[i];
					}
				}

				sector.Behind = true;
				sector.MinAmplitude = 0;
				// The sector reaches from the centre out to the inverted position of the smallest
				// sample. With an axis maximum of 3 and a smallest sample of 0.5 it ends at 2.5.
				// If no trace had a valid sample, the difference is negative and the sector fills
				// the whole axis.
				sector.MaxAmplitude = axis.MaxAmplitude - maxSample < 0 ? axis.MaxAmplitude : axis.MaxAmplitude - maxSample;
				sector.BeginAngle = i * sectorAngle - sectorAngle / 2;
				sector.EndAngle = i * sectorAngle + sectorAngle / 2;
				sector.BorderlineStyle.Width = 2;
				sector.Fill.Color = Colors.Transparent;
				sector.MouseHighlight = MouseOverHighlight.Fill;
				sector.ShowInLegendBox = false;
				sector.MoveByMouse = true;
				sector.MouseOverOn += SectorMouseOverOn ;
				sector.MouseOverOff += SectorMouseOverOff;

				LightningChart.ViewPolar.Sectors.Add(sector);
			}
		}

		/// <summary>
		/// Hovering a sector shows the pole label marker whose text equals the tagged sample's
		/// description.
		/// </summary>
		private void SectorMouseOverOn(object sender, MouseEventArgs e)
		{
			var sector = (Sector)sender;
			var dataSample = sector.Tag as DataSample;
			if (dataSample == null || dataSample.Description == null) return;
			var description = dataSample.Description.ToString();
			foreach (var marker in LightningChart.ViewPolar.Markers)
			{
				if ((string)marker.Tag == "PoleMarker" && marker.Label.Text == description)
				{
					marker.Visible = true;
				}
			}
		}

		/// <summary>
		/// On leave, the label keeps its normal rule: visible only when the sample's Frequency
		/// angle is within 1 degree of 0, 90, 180 or 270.
		/// </summary>
		private void SectorMouseOverOff(object sender, MouseEventArgs e)
		{
			var sector = (Sector)sender;
			var dataSample = sector.Tag as DataSample;
			if (dataSample == null || dataSample.Description == null) return;
			var angle = dataSample.Frequency;
			var description = dataSample.Description.ToString();
			foreach (var marker in LightningChart.ViewPolar.Markers)
			{
				if ((string)marker.Tag == "PoleMarker" && marker.Label.Text == description)
				{
					marker.Visible = Math.Abs(angle) < 1 || Math.Abs(angle - 90) < 1 || Math.Abs(angle - 180) < 1 || Math.Abs(angle - 270) < 1;
				}
			}
		}

		/// <summary>
		/// A point-only series shows the raw pole points and is tagged "PoleSerie". A line series
		/// instead shows the stepped arcs from GetSpecialStyle and is tagged "ProfileSerie". The
		/// point color applies only to points, and the line takes the trace brush color.
		/// </summary>
		private PointLineSeriesPolar CreatePolarSerie(AxisPolar axis, Trace trace, PolarSeriesPoint[] poles, Color pointColor, bool sampleOnly)
		{
			var series = new PointLineSeriesPolar(LightningChart.ViewPolar, axis);
			series.PointsVisible = sampleOnly;
			series.PointStyle.Width = 10;
			series.PointStyle.Height = 10;
			series.PointStyle.Color1 = pointColor;
			series.MouseInteraction = false;
			series.LineStyle.Pattern = LinePattern.Solid;
			series.LineStyle.Width = 2;
			series.LineStyle.AntiAliasing = LineAntialias.Normal;
			series.LineVisible = !sampleOnly;
			series.LineStyle.Color = trace.Brush.Color;
			series.Points = sampleOnly ? poles : GetSpecialStyle(poles).ToArray();
			series.Tag = sampleOnly ? "PoleSerie" : "ProfileSerie";
			return series;
		}

		/// <summary>
		/// Also writes the danger or alert color into the trace's own brush, so the trace keeps
		/// that color after this call.
		/// </summary>
		private PointLineSeriesPolar CreateLimitSerie(AxisPolar axis, Trace trace, PolarSeriesPoint[] poles)
		{
			var series = new PointLineSeriesPolar(LightningChart.ViewPolar, axis)
			                 {
				                 PointsVisible = false,
				                 MouseInteraction = false,
				                 LineStyle = {Pattern = (LinePattern) 0x0F0F0F0F, Width = 2, AntiAliasing = LineAntialias.Normal}
			                 };

			trace.Brush.Color = trace.IsDangerLimit ? dangerColor : alertColor;
			series.LineStyle.Color = trace.Brush.Color;
			series.Points = poles;
			series.Tag = trace.IsDangerLimit ? "Danger" : "Alert";
			return series;
		}

		/// <summary>
		/// Inverts a value against the axis maximum and clamps it at 0. With a maximum of 3, a
		/// value of 0.5 plots at 2.5, and any value of 3 or more plots at the centre.
		/// </summary>
		private static double PositiveAmplitude(double val, double maxVal)
		{
			return Math.Max(maxVal - val, 0);
		}

		/// <summary>
		/// Angles come from each sample's Frequency. One extra point repeats the first to close the
		/// loop, so 8 samples give 9 points. A trace with no samples, while Poles is non-zero,
		/// yields a single default point.
		/// </summary>
		private PolarSeriesPoint[] CreatePolarPoints(AxisPolar axis, Trace trace)
		{
			if (Poles == 0)
				return null;
			var points = new PolarSeriesPoint[trace.DataSamples.Count + 1];
			var i = 0;
			foreach (var p in trace.DataSamples)
			{
				points[i].Amplitude = PositiveAmplitude(p.Double, axis.MaxAmplitude);
				points[i].Angle = p.Frequency;
				i++;
			}
			if (trace.DataSamples.Any())
			{
				points[i].Amplitude = points[0].Amplitude;
				points[i].Angle = points[0].Angle;
			}
			return points;
		}

		/// <summary>
		/// Draws a circle at the inverted radius of the trace's first sample, with 720 points in
		/// 0.5-degree steps. An empty trace gives an empty array.
		/// </summary>
		private PolarSeriesPoint[] CreateLimitPoints(AxisPolar axis, Trace trace)
		{
			var points = new List<PolarSeriesPoint>();
			if (trace.DataSamples != null && trace.DataSamples.Count > 0)
			{
				var limit = trace.DataSamples.First().Double;

				const int intervals = 360 * 2;
				for (var i = 0; i < intervals; i++)
				{
					points.Add(new PolarSeriesPoint(i * 360.0 / intervals, PositiveAmplitude(limit, axis.MaxAmplitude)));
				}
			}
			return points.ToArray();
		}

		/// <summary>
		/// The axis maximum must be final before any markers or points are built, because every
		/// amplitude below is computed against axis.MaxAmplitude. Manual scaling leaves the maximum
		/// as SetAxisMinimumMaximum set it.
		/// </summary>
		private void CreatePlotSeries()
		{
			LightningChart.BeginUpdate();
			ClearAll();
			LightningChart.ViewPolar.GraphBackground.Color = Fill.Color;
			LightningChart.ViewPolar.GraphBackground.GradientFill = GradientFill.Solid;
			LightningChart.ViewPolar.LegendBox.Visible = false;
			LightningChart.Title.Visible = false;
			LightningChart.ViewPolar.Margins = new Thickness(0);

			var axis = LightningChart.ViewPolar.Axes[0];
			axis.Title.Visible = false;
			axis.AxisColor = Colors.DimGray;
			axis.AxisThickness = 2;
			axis.Units.Text = string.Empty;

			axis.TickMarkLocation = PolarGridTickmarkLocation.Hide;

			// Angular grid = amplitude polar grids details(Angular)
			// Set Visible = true to see polar circle
			axis.AngularGrid.Visible = true;

			// Amplitude grid = Set amplitude polar grids details(Amplitude).  Should be the inner lines
			axis.MinorGrid.Visible = false;
			axis.MajorGrid.Visible = true;

			// Number of divisions on scale
			axis.MajorDivCount = 4;

			// Visible floating pole measurements
			axis.AngularLabelsVisible = true;

			// Hide for clarity, automatically added
			axis.AngularGrid.Visible = false;

			// Smaller floating measurements visible
			axis.AmplitudeLabelsVisible = false;

			// Label font size and color
			axis.LabelsColor = foreground;

			axis.MajorGrid.Color = Colors.DarkGray;

			// Amplitude axis high-worked from here the smaller floating measurements come at (along with amplitudeLabelsVisible = true)
			axis.AmplitudeAxisLineVisible = false;

			// Direction of rotation
			axis.Reversed = RotationClockwise;

			// Rotational source location, -facing 90 equivlalent to 12 oclock
			axis.AngleOrigin = RotationClockwise ? -90 : 90;

			axis.LabelsFont.Size = 11;

			//Max Axis Scale Value
			if (AutoScale)
			{
				var maxSampleResult = GetMaxSample();
				var maxSample = maxSampleResult.Item1 != null ? maxSampleResult.Item1.Double : 0;
				axis.MaxAmplitude = GetAutoMaxAmplitude(Math.Max(maxSample, GetMaxLimit()));
			}

			// Markers are added in this order: scale markers, then pole labels, then min and max
			// markers, then sensor markers.
			CreateScalingMarker(axis);

			if (Poles > 0)
			{
				var index = 0;
				// All profile series are added before any point-only series, so the first half of
				// the series list follows Traces order as lines.
				foreach (var trace in Traces)
				{
					var serie = CreatePolarSerie(axis, trace, CreatePolarPoints(axis, trace), Colors.Red, false);
					LightningChart.ViewPolar.PointLineSeries.Add(serie);
					index++;
				}
				foreach (var trace in Traces)
				{
					var serie = CreatePolarSerie(axis, trace, CreatePolarPoints(axis, trace), Colors.Red, true);
					serie.Visible = ShowPole;
					LightningChart.ViewPolar.PointLineSeries.Add(serie);
				}

				// Pole markers and sectors are rebuilt on each pass, and then the cursor is
				// reapplied to the new sectors using the stored selectedPole.
				CreatePoleMarker(axis);
				CreateSectors(axis);
				CreateMinMaxMarker(axis);
				UpdateCursor();
				UpdateCursorLabel();
			}

			foreach (var trace in LimitTraces)
			{
				var serie = CreateLimitSerie(axis, trace, CreateLimitPoints(axis, trace));
				LightningChart.ViewPolar.PointLineSeries.Add(serie);
			}

			if (SensorTrace != null)
			{
				var index = 0;
				// The first sensor sample is drawn as the larger phase marker. DotColor must be a
				// SolidColorBrush and Description a string.
				foreach (var dataSample in SensorTrace.DataSamples)
				{
					var newColor = (SolidColorBrush)dataSample.DotColor;
					CreateSensorMarker(axis, (string)dataSample.Description, dataSample.Double, newColor.Color, index == 0);
					index++;
				}
			}
			LightningChart.EndUpdate();
		}

		/// <summary>
		/// Only a change of the Active flag triggers a rebuild, because Active decides which traces
		/// are drawn.
		/// </summary>
		private void TraceOnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Active")
				UI.Update(CreatePlotSeries);
		}

		/// <summary>
		/// The annotation text is the marker's Tag, which SetMarkerStyle and CreateSensorMarker set
		/// to a string. It is placed at the marker's angle and amplitude, offset by 40 on Y.
		/// </summary>
		private void CreateAnnotation(AxisPolar axis, PolarEventMarker marker)
		{
			var annotation = new AnnotationPolar(LightningChart.ViewPolar, axis)
			                 {
				                 Style = AnnotationStyle.Simple,
				                 Text =(string)marker.Tag,
				                 TextStyle = {Font = {Family = new FontFamily("Calibri"), Size = 11}},
				                 BorderLineStyle = {Color = Colors.DarkGray, Width = 0, Pattern = LinePattern.Solid},
				                 LocationCoordinateSystem = CoordinateSystem.AxisValues,
				                 LocationRelativeOffset = {Y = 40},
				                 TargetAxisValues = {Angle = marker.AngleValue, Amplitude = marker.Amplitude},
				                 Sizing = AnnotationPolarSizing.Auto,
				                 Fill = {Color = Colors.White, Style = RectFillStyle.ColorOnly, GradientFill = GradientFill.Solid},
				                 MoveByMouse = false,
				                 ResizeByMouse = false,
				                 RotateByMouse = false,
				                 TargetMoveByMouse = false
			                 };
			LightningChart.ViewPolar.Annotations.Add(annotation);
		}

		private void SetAutoScaleManualScale()
		{
			UI.Update(() => SetScaleAmplitudes(false));
		}
		
		/// <summary>
		/// After this call LightningChart is null, so it runs only from the Unloaded teardown.
		/// </summary>
		public void CleanUp()
        {
            Children.Clear();

            if (LightningChart != null)
            {
                LightningChart.Dispose();
                LightningChart = null;
            }
        }

        /// <summary>
        /// Once ProcessDataTask has been disposed and cleared in Unloaded, requests are dropped.
        /// When either blocking flag is set, the rebuild is scheduled at once instead of being
        /// queued.
        /// </summary>
        private void QueueProcessData(Tuple<bool, List<DataSample>> data)
		{
			if (ProcessDataTask == null)
				return;
			try
			{	
                if (CoreTaskExtensions.TasksBlockToCompletion || CoreTaskExtensions.UIBlocksToCompletion)
				{
					ProcessDataNow(data);
					return;
				}

				dataQueue.Enqueue(data);
				ProcessDataTask.Set();
			}
			catch (Exception e)
			{
				e.Log(e.Message);
			}
		}

		/// <summary>
		/// Replaces Container.Label with a new collection copied from the cursor's current position
		/// values.
		/// </summary>
		private void UpdateCursorLabel()
		{
			var cursorData = new ManualObservableCollection<ChartValueDisplay>();
			var list = cursor.GetCurrentPosition().ToList();
			foreach (var value in list)
				cursorData.Add(value);

			Container.Label = cursorData;
		}

		/// <summary>
		/// Placed at 98% of the axis maximum, so the marker sits near the rim. When the axis is
		/// reversed, the symbol angle is mirrored, so 30 becomes 330.
		/// </summary>
		private void CreateSensorMarker(AxisPolar axis, string description, double angle, Color color, bool isPhase)
		{
			var marker = new PolarEventMarker
			             {
				             AssignPolarAxisIndex = 0,
				             Amplitude = axis.MaxAmplitude * .98,
				             AngleValue = angle,
				             Symbol = { Shape = Shape.Circle, Width = isPhase ? 20 : 15, Height = isPhase ? 10 : 8, Color1 = color, Color2 = color },
				             Label = { Text = string.Empty, Color = color },
				             MoveByMouse = false,
				             Tag = description
			             };

			marker.Symbol.Angle = axis.Reversed ? 360f - (float)marker.AngleValue : (float)marker.AngleValue;

			marker.MouseOverOn += MarkerOnMouseOverOn;
			marker.MouseOverOff += MarkerOnMouseOverOff;

			LightningChart.ViewPolar.Markers.Add(marker);
		}

		/// <summary>
		/// Builds a trace holding, for each pole index, the largest sample across active traces
		/// that have at least Poles samples. Traces with fewer samples are left out of the search
		/// entirely.
		/// </summary>
		private Trace GetMaxTrace()
		{
			var maxTrace = new Trace { DataSamples = new ManualObservableCollection<DataSample>() };

			for (var i = 0; i < Poles; i++)
			{
				DataSample maxSample = null;
				var max = Double.MinValue;
				foreach (var trace in Traces.Where(x => x.DataSamples.Count >= Poles))
				{
					if (trace.DataSamples[i].Double > max)
					{
						maxSample = trace.DataSamples[i];
						max = maxSample.Double;
					}
				}
				if (maxSample != null)
					maxTrace.DataSamples.Add(maxSample);
			}
			return maxTrace;
		}

		/// <summary>
		/// Labels are mirrored with the axis direction. Near the top, a label angle within 0 to 45
		/// or 315 to 360, the label moves in by 5%; elsewhere it moves in by 10%. For example,
		/// amplitude 2.0 becomes 1.9 at 30 degrees and 1.8 at 90 degrees.
		/// </summary>
		private void CreatePoleMarker(AxisPolar axis)
		{
			var traces = GetMaxTrace();
			var index = 0;
			foreach (var dataSample in traces.DataSamples)
			{
				var angle = dataSample.Frequency;
				var amplitude = PositiveAmplitude(dataSample.Double, axis.MaxAmplitude);

				var name = dataSample.Description != null ? dataSample.Description.ToString() : string.Empty;

				var distance = -5;

				var marker = new PolarEventMarker { AssignPolarAxisIndex = 0, Amplitude = amplitude, AngleValue = angle, Symbol = { Shape = Shape.Diamond, Width = 0 }, Label = { Text = name, Font = { Size = 10, Bold = false }, Color = foreground } };
				marker.Label.Angle = axis.Reversed ? 360d - marker.AngleValue : marker.AngleValue;
				marker.Amplitude = marker.Label.Angle >= 0 && marker.Label.Angle <= 45 || marker.Label.Angle >= 315 && marker.Label.Angle <= 360 ? marker.Amplitude - marker.Amplitude / 20 : marker.Amplitude - marker.Amplitude / 10;
				marker.Label.Distance = distance;
				marker.MoveByMouse = false;
				marker.Tag = "PoleMarker";

				LightningChart.ViewPolar.Markers.Add(marker);
				// Only labels within 1 degree of a quarter angle stay visible. The others appear
				// while their sector is hovered.
				marker.Visible = Math.Abs(angle) < 1 || Math.Abs(angle - 90) < 1 || Math.Abs(angle - 180) < 1 || Math.Abs(angle - 270) < 1;

				index++;
			}
		}

		/// <summary>
		/// Adds MajorDivCount + 1 tick markers at 30 degrees on the reversed side of the axis. With
		/// a maximum of 3 and 4 divisions, labels 0, 0.75, 1.5, 2.25 and 3 sit at amplitudes 3,
		/// 2.25, 1.5, 0.75 and 0. Because the axis is inverted, 0 is on the rim.
		/// </summary>
		private void CreateScalingMarker(AxisPolar axis)
		{
			var incrementVal = axis.MaxAmplitude / axis.MajorDivCount;
			var angle = axis.Reversed ? 30 : -30;
			for (var i = 0; i < axis.MajorDivCount + 1; i++)
			{
				var val = i * incrementVal;
				var maxMarker = new PolarEventMarker
				                {
					                AssignPolarAxisIndex = 0,
					                Amplitude = axis.MaxAmplitude - val,
					                AngleValue = angle,
					                Symbol = {Shape = Shape.Diamond, Width = 5, Height = 5, Color1 = Colors.DimGray, Color2 = Colors.DimGray},
					                Label = {Text = val.ToString("0.##"), Font = {Size = 11}, Color = foreground},
					                MoveByMouse = false,
					                Tag = "Scale Marker"
				                };

				LightningChart.ViewPolar.Markers.Add(maxMarker);
			}
		}

		/// <summary>
		/// Runs only inside the Poles &gt; 0 branch of CreatePlotSeries. A marker is added only
		/// when the chosen sample has a non-empty description.
		/// </summary>
		private void CreateMinMaxMarker(AxisPolar axis)
		{
			// Create min marker
			var minResult = GetMinSample();
			var min = minResult.Item1.Double;
			var minAngle = minResult.Item1.Frequency;
			var minName = minResult.Item2;
			var minTrace = minResult.Item3;
			if (minName != string.Empty && minTrace != null)
			{
				var minMarker = new PolarEventMarker { AssignPolarAxisIndex = 0, Amplitude = PositiveAmplitude(min, axis.MaxAmplitude), AngleValue = minAngle };
				SetMarkerStyle(minMarker, minTrace, "Min Pole: " + minName, min, minPoleColor);
				LightningChart.ViewPolar.Markers.Add(minMarker);
			}

			// Create max marker
			var maxResult = GetMaxSample();
			var max = maxResult.Item1.Double;
			var maxAngle = maxResult.Item1.Frequency;
			var maxName = maxResult.Item2;
			var maxTrace = maxResult.Item3;
			if (maxName != string.Empty && maxTrace != null)
			{
				var maxMarker = new PolarEventMarker { AssignPolarAxisIndex = 0, Amplitude = PositiveAmplitude(max, axis.MaxAmplitude), AngleValue = maxAngle };
				SetMarkerStyle(maxMarker, maxTrace, "Max Pole: " + maxName, max, maxPoleColor);
				LightningChart.ViewPolar.Markers.Add(maxMarker);
			} 
		}

		/// <summary>
		/// Packs pole name, value with three decimals and unit, and asset name into the Tag as
		/// three lines for the hover annotation. The label text is cleared, so the text appears
		/// only in that annotation.
		/// </summary>
		private void SetMarkerStyle(PolarEventMarker marker, Trace trace, string poleNo, double amplitude, Color color)
		{
			Tuple<string,string,string> toolTipText = Tuple.Create(poleNo, string.Format("{0:0.000} {1}", amplitude, trace.ScaleType.Unit.DisplayName), trace.AssetName);

			//set tool top text as a tuple
			marker.Tag = (toolTipText.Item1 + "\n" + toolTipText.Item2 + "\n" + toolTipText.Item3);
			marker.Symbol.Shape = Shape.Diamond;
			marker.Symbol.Color1 = color;
			marker.Symbol.Color2 = color;
			marker.Symbol.Width = marker.Symbol.Height = 15;
			marker.MoveByMouse = false;
			marker.MouseOverOn += MarkerOnMouseOverOn;
			marker.MouseOverOff += MarkerOnMouseOverOff;

			marker.Label.Text = string.Empty;
			marker.Label.Color = color;
			marker.Label.Distance = 2;
		}


		/// <summary>
		/// Clears all annotations, which hold only the one hover annotation that
		/// MarkerOnMouseOverOn added.
		/// </summary>
		private void MarkerOnMouseOverOff(object sender, MouseEventArgs e)
		{
			LightningChart.ViewPolar.Annotations.Clear();

		}

		private void MarkerOnMouseOverOn(object sender, MouseEventArgs e)
		{
			CreateAnnotation(LightningChart.ViewPolar.Axes[0], sender as PolarEventMarker);
		}

		/// <summary>
		/// The chart joins the visual tree only here. The minus-then-plus pair stops a repeated
		/// Loaded event from adding a second container handler.
		/// </summary>
		private void HydroPlotControl_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				Children.Add(LightningChart);
				CreateChart(LightningChart);
				Container.PropertyChanged -= ContainerOnPropertyChanged;
				Container.PropertyChanged += ContainerOnPropertyChanged;
			}
			catch (Exception exception)
			{
				exception.Log(exception.Message);
			}
		}

		/// <summary>
		/// A "Label" change rewires every trace of the sender, removing handlers before adding them
		/// so each stays attached once. The three scale property names all compare against
		/// AmplitudeMaximum, and differences under 0.000001 are ignored.
		/// </summary>
		private void ContainerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var container = (Container)sender;
			if (e.PropertyName == "Label")
			{
				foreach (var trace in container.Traces)
				{
					trace.PropertyChanged -= TraceOnPropertyChanged;
					trace.DataSamples.CollectionChanged -= samples_CollectionChanged;
				}
				foreach (var trace in container.Traces)
				{
					trace.PropertyChanged += TraceOnPropertyChanged;
					trace.DataSamples.CollectionChanged += samples_CollectionChanged;
				}

			}
			else if (e.PropertyName == "AmplitudeMaximum" || e.PropertyName == "MaximumX" || e.PropertyName == "MaximumY")
			{
				var diffAmplitude = Math.Abs(yAxisDataMaximum - container.AmplitudeMaximum);
				// If amplitude value is changes slightly(converge issue, which does have effect.
				if (diffAmplitude < 0.000001)
					return;

				yAxisDataMaximum = container.AmplitudeMaximum;
				SetAutoScaleManualScale();
			}
		}

		/// <summary>
		/// The flag makes repeated Loaded events skip the second mouse subscription and background
		/// setup.
		/// </summary>
		private void CreateChart(LightningChartUltimate lightningChart)
		{
			if (!chartCreated)
			{
				lightningChart.MouseDown += ChartCursorClickHandler;
				lightningChart.SuspendLayout(() =>
				{
					lightningChart.ActiveView = Arction.WPF.LightningChartUltimate.ActiveView.ViewPolar;
					lightningChart.ChartBackground.GradientFill = GradientFill.Solid;
					lightningChart.ChartBackground.GradientColor = Fill.Color;
					lightningChart.ChartBackground.Color = Fill.Color;
				});
				chartCreated = true;
			}
		}

		/// <summary>
		/// Control-click leaves the selection unchanged. Otherwise the selected pole becomes the
		/// sector under the chart's mouse highlight, or 0 when none is highlighted.
		/// </summary>
		public void ChartCursorClickHandler(object sender, MouseEventArgs e)
		{
			try
			{
				e.Handled = true;
				Keyboard.Focus(sender as LightningChartUltimate);
				if (Keyboard.Modifiers != ModifierKeys.Control)
				{
					var p = e.GetPosition(LightningChart);
					var pointLineSeriesX = (int)p.X;
					var pointLineSeriesY = (int)p.Y;
					double angleValue, amplitudeValue;
					// get the angle position and amplitude given the position
					LightningChart.ViewPolar.Axes[0].CoordToValue(pointLineSeriesX, pointLineSeriesY, out angleValue, out amplitudeValue);
					selectedPole = GetHighlightedPoleIndex();
					UpdateCursor();
					UpdateCursorLabel();
				}
			}
			catch (Exception exception)
			{
				exception.Log(exception.Message);
			}
		}

		private void UpdateCursor()
		{
			LightningChart.SuspendLayout(() =>
			{
				if (LightningChart.ViewPolar != null && LightningChart.ViewPolar.Sectors != null && LightningChart.ViewPolar.Sectors.Count > 0)
				{
					LightningChart.BeginUpdate();
					// The stored selection is also replaced when it is out of range. For example,
					// with selectedPole 7 after the pole count drops to 6, the highlighted index
					// or 0 is used.
					var highLighted = LightningChart.ViewPolar.Sectors.Any(s => s.IsHighlighted()) || selectedPole >= LightningChart.ViewPolar.Sectors.Count ? GetHighlightedPoleIndex() : selectedPole;
					// remove highlight from all other sectors
					foreach (var sector in LightningChart.ViewPolar.Sectors)
					{
						sector.Fill.Color = Colors.Transparent;
						sector.RemoveHighlight();
					}
					if (highLighted >= 0)
					{
						// The sector under the chart's own mouse highlight, or else the current
						// selection, becomes the selected pole.
						LightningChart.ViewPolar.Sectors[highLighted].Fill.Color = selectedColor;
						selectedPole = highLighted;
					}
					LightningChart.EndUpdate();
				}
			});
		}

		/// <summary>
		/// Turns each pole into a flat arc centred on its angle. Its half-width is 360 divided by
		/// the point count over 2, and the point count includes the closing point. With 8 samples
		/// the half-width is 360 / 9 / 2 = 20, so each arc runs from angle − 20 to angle + 20.
		/// </summary>
		private List<PolarSeriesPoint> GetSpecialStyle(PolarSeriesPoint[] gaps)
		{
			var index = 0;
			var pseudoScatter = new List<PolarSeriesPoint>();
			foreach (var pole in gaps)
			{
				var enteringPhase = pole.Angle;
				var singleGuagePhaseDiff = 360d / gaps.Length / 2d;

				pseudoScatter.AddRange(InterpolatePoints(enteringPhase - singleGuagePhaseDiff, enteringPhase + singleGuagePhaseDiff, pole.Amplitude));
				index++;
			}
			return pseudoScatter;
		}

		/// <summary>
		/// Steps by 1 degree from the start while not past the stop, so the arc from 10 to 50 gives
		/// 41 points. The stop point is included only when it lies a whole number of degrees from
		/// the start.
		/// </summary>
		private List<PolarSeriesPoint> InterpolatePoints(double startPhase, double stopPhase, double mag)
		{
			var interpolatedPoints = new List<PolarSeriesPoint>();
			var deltaPhases = 1;
			for (var currentPhase = startPhase; currentPhase <= stopPhase; currentPhase += deltaPhases)
			{
				interpolatedPoints.Add(new PolarSeriesPoint(currentPhase, mag));
			}
			return interpolatedPoints;
		}

		/// <summary>
		/// In manual mode, the axis is rescaled when forced or when its bounds differ from the
		/// manual values. In auto mode, it is rescaled when its bounds differ from the stored data
		/// bounds. Each rescale updates FullScale and yCurrentMaximum, and the method returns the
		/// current maximum either way.
		/// </summary>
		private double SetScaleAmplitudes(bool localForceManualScale = false)
		{
			var change = false;
			var ychartMaximum = yCurrentMaximum;
			// The axis is read after the null and empty checks, so a missing chart or an empty
			// axis list returns 0.
			if (LightningChart.IsNull() || !LightningChart.ViewPolar.Axes.Any())
				return 0;
			var xAxis = LightningChart.ViewPolar.Axes[0];

			if (!isAutoScale)
			{
				if (localForceManualScale || xAxis.MaxAmplitude != ManualMaximumAmplitude || xAxis.MinAmplitude != ManualMinimumAmplitude)
				{
					ManualScaleAmplitude(out ychartMaximum);
					FullScale = ychartMaximum;
					change = true;
				}
			}
			else if (isAutoScale)
			{
				if (xAxis.MaxAmplitude != yAxisDataMaximum || xAxis.MinAmplitude != yAxisDataMinimum)
				{
					AutoScaleAmplitude(out ychartMaximum);
					FullScale = ychartMaximum;
					change = true;
				}
			}
			if (change)
			{
				Normevex.Core.Log.AtDebug("Hydro Chart Scale Has Changed: " + ychartMaximum);
				yCurrentMaximum = ychartMaximum;
			}
			return ychartMaximum;
		}

		/// <summary>
		/// Raises ThreeDPlotClosed, then detaches the lifecycle, collection, trace and container
		/// handlers, disposes the chart, and finally disposes ProcessDataTask. Clearing that task
		/// makes later QueueProcessData calls return early.
		/// </summary>
		private void HydroPlotControl_Unloaded(object sender, RoutedEventArgs e)
		{
			try
			{
				if (DataSamples != null)
					DataSamples.CollectionChanged -= samples_CollectionChanged;
				UI.RaiseCommandHandlers(ThreeDPlotClosed, null);
				Unloaded -= HydroPlotControl_Unloaded;
				Loaded -= HydroPlotControl_Loaded;
				KeyDown -= HydroPlotControl_KeyDown;
				if (setDisplay != null)
					setDisplay.Dispose();
				// Every trace of the container is visited so each handler subscribed in
				// ContainerOnPropertyChanged is released.
				foreach (var trace in Container.Traces)
				{
					trace.PropertyChanged -= TraceOnPropertyChanged;
					trace.DataSamples.CollectionChanged -= samples_CollectionChanged;
				}
				Container.PropertyChanged -= ContainerOnPropertyChanged;

				CleanUp();

				if (ProcessDataTask.IsNotNull())
				{
					ProcessDataTask.Dispose();
					ProcessDataTask = null;
				}
			}
			catch (Exception exception)
			{
				exception.Log(exception.Message);
			}
		}

		/// <summary>
		/// A resize drains any pending requests at once, so each pending request schedules a
		/// rebuild.
		/// </summary>
		private void HydroPlotControlSizeChanged(object sender)
		{
			try
			{
				ProcessData();
			}
			catch (Exception e)
			{
				e.Log(e.Message, "HydroPlotControlSizeChanged");	
			}
		}

		/// <summary>
		/// Left moves to the next index and Right to the previous one, wrapping at both ends. With
		/// 8 poles, index 7 plus Left gives 0, and index 0 plus Right gives 7.
		/// </summary>
		private void HydroPlotControl_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				var needUpdate = false;
				if (e.Key == Key.Left || e.Key == Key.Right)
				{
					var selectedIndex = GetSelectedPoleIndex();
					if (selectedIndex >= 0)
					{
						foreach (var sector in LightningChart.ViewPolar.Sectors)
						{
							sector.Fill.Color = Colors.Transparent;
							sector.RemoveHighlight();
						}
						var set = e.Key == Key.Left ? selectedIndex + 1 == Poles ? 0 : selectedIndex + 1 : selectedIndex - 1 < 0 ? Poles - 1 : selectedIndex - 1;
						LightningChart.ViewPolar.Sectors[set].Fill.Color = selectedColor;
						selectedPole = set;
					}

					UpdateCursorLabel();
					needUpdate = true;
				}
				if (needUpdate)
				{
					UpdateCursorLabel();
					e.Handled = true;
				}
			}
			catch (Exception exception)
			{
				exception.Log(exception.Message);
			}
		}

		/// <summary>
		/// Returns the index of the first highlighted sector, or 0 when there are no sectors or
		/// none is highlighted.
		/// </summary>
		private int GetHighlightedPoleIndex()
		{
			if (LightningChart.ViewPolar.Sectors.Count == 0) return 0;

			foreach (var sector in LightningChart.ViewPolar.Sectors)
			{
				if (sector.IsHighlighted())
					return LightningChart.ViewPolar.Sectors.IndexOf(sector);
			}

			return 0;
		}
	}
}
