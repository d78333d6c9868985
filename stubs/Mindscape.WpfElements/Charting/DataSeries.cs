// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// A series of a Cartesian chart. It draws nothing: it holds its items (ItemsSource), the bindings
    /// that read X and Y from each item, and one DataPoint per item.
    /// </summary>
    public abstract class DataSeries : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(DataSeries), new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty AllowsDataSamplingProperty = DependencyProperty.Register(
            "AllowsDataSampling", typeof(bool), typeof(DataSeries), new PropertyMetadata(true));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(DataSeries), new PropertyMetadata(null));

        public static readonly DependencyProperty YAxisTitleProperty = DependencyProperty.Register(
            "YAxisTitle", typeof(string), typeof(DataSeries), new PropertyMetadata(null));

        public static readonly DependencyProperty SeriesBrushProperty = DependencyProperty.Register(
            "SeriesBrush", typeof(Brush), typeof(DataSeries), new PropertyMetadata(null));

        public static readonly DependencyProperty IsMinMaxSamplingEnabledProperty = DependencyProperty.Register(
            "IsMinMaxSamplingEnabled", typeof(bool), typeof(DataSeries), new PropertyMetadata(false));

        private readonly ObservableCollection<DataPoint> dataPoints = new ObservableCollection<DataPoint>();

        private bool dataPointsStale;

        private BindingBase xBinding;

        private BindingBase yBinding;

        protected DataSeries()
        {
            DataSampler = new FixedSampleCountSampler();
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public bool AllowsDataSampling
        {
            get { return (bool)GetValue(AllowsDataSamplingProperty); }
            set { SetValue(AllowsDataSamplingProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Title of the alternative Y axis this series is plotted against; null for the primary Y axis.
        /// </summary>
        public string YAxisTitle
        {
            get { return (string)GetValue(YAxisTitleProperty); }
            set { SetValue(YAxisTitleProperty, value); }
        }

        public Brush SeriesBrush
        {
            get { return (Brush)GetValue(SeriesBrushProperty); }
            set { SetValue(SeriesBrushProperty, value); }
        }

        public bool IsMinMaxSamplingEnabled
        {
            get { return (bool)GetValue(IsMinMaxSamplingEnabledProperty); }
            set { SetValue(IsMinMaxSamplingEnabledProperty, value); }
        }

        public DataSampler DataSampler { get; set; }

        /// <summary>
        /// Reads the X value of each item.
        /// </summary>
        public BindingBase XBinding
        {
            get { return xBinding; }
            set { xBinding = value; }
        }

        /// <summary>
        /// Reads the Y value of each item.
        /// </summary>
        public BindingBase YBinding
        {
            get { return yBinding; }
            set { yBinding = value; }
        }

        /// <summary>
        /// One point per item of ItemsSource, in order. Made again on first use after the items change.
        /// </summary>
        public ObservableCollection<DataPoint> DataPoints
        {
            get
            {
                if (dataPointsStale)
                {
                    RebuildDataPoints();
                }

                return dataPoints;
            }
        }

        public DataPoint SelectedDataPoint { get; internal set; }

        /// <summary>
        /// The chart whose Series holds this series.
        /// </summary>
        internal Chart Owner { get; set; }

        /// <summary>
        /// Converts a point in data values to a point on the chart, in device-independent pixels.
        /// </summary>
        public Point ConvertLogicalToPhysicalPoint(Point logical)
        {
            ChartAxis xAxis;
            ChartAxis yAxis;
            Size size;
            if (!TryGetLayout(out xAxis, out yAxis, out size))
            {
                return logical;
            }

            return new Point(
                ToPhysical(logical.X, xAxis, size.Width, false),
                ToPhysical(logical.Y, yAxis, size.Height, true));
        }

        /// <summary>
        /// Converts a point on the chart, in device-independent pixels, to a point in data values.
        /// </summary>
        public Point ConvertPhysicalToLogicalPoint(Point physical)
        {
            ChartAxis xAxis;
            ChartAxis yAxis;
            Size size;
            if (!TryGetLayout(out xAxis, out yAxis, out size))
            {
                return physical;
            }

            return new Point(
                ToLogical(physical.X, xAxis, size.Width, false),
                ToLogical(physical.Y, yAxis, size.Height, true));
        }

        private bool TryGetLayout(out ChartAxis xAxis, out ChartAxis yAxis, out Size size)
        {
            xAxis = null;
            yAxis = null;
            size = Size.Empty;
            if (Owner == null || Owner.ActualWidth <= 0 || Owner.ActualHeight <= 0)
            {
                return false;
            }

            xAxis = Owner.XAxis;
            yAxis = Owner.FindYAxis(YAxisTitle);
            size = new Size(Owner.ActualWidth, Owner.ActualHeight);
            return xAxis != null && yAxis != null && HasRange(xAxis) && HasRange(yAxis);
        }

        private static bool HasRange(ChartAxis axis)
        {
            var min = ChartAxis.ToDouble(axis.Minimum);
            var max = ChartAxis.ToDouble(axis.Maximum);
            return !double.IsNaN(min) && !double.IsNaN(max) && max != min;
        }

        private static double ToPhysical(double value, ChartAxis axis, double length, bool vertical)
        {
            var min = ChartAxis.ToDouble(axis.Minimum);
            var max = ChartAxis.ToDouble(axis.Maximum);
            var fraction = (value - min) / (max - min);
            if (axis.IsReversed)
            {
                fraction = 1 - fraction;
            }

            return vertical ? (1 - fraction) * length : fraction * length;
        }

        private static double ToLogical(double position, ChartAxis axis, double length, bool vertical)
        {
            var min = ChartAxis.ToDouble(axis.Minimum);
            var max = ChartAxis.ToDouble(axis.Maximum);
            var fraction = vertical ? 1 - (position / length) : position / length;
            if (axis.IsReversed)
            {
                fraction = 1 - fraction;
            }

            return min + (fraction * (max - min));
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (DataSeries)d;
            if (e.OldValue is INotifyCollectionChanged oldItems)
            {
                oldItems.CollectionChanged -= series.OnItemsCollectionChanged;
            }

            if (e.NewValue is INotifyCollectionChanged newItems)
            {
                newItems.CollectionChanged += series.OnItemsCollectionChanged;
            }

            series.dataPointsStale = true;
        }

        private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            dataPointsStale = true;
        }

        private void RebuildDataPoints()
        {
            dataPointsStale = false;
            SelectedDataPoint = null;
            dataPoints.Clear();
            var items = ItemsSource;
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                dataPoints.Add(new DataPoint(this, item));
            }
        }
    }
}
