// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    public enum ZoomMode
    {
        None,
    }

    /// <summary>
    /// Raised for a mouse button on the chart; PhysicalPoint is relative to the chart.
    /// </summary>
    public class ChartMouseEventArgs : EventArgs
    {
        public ChartMouseEventArgs(Point physicalPoint)
        {
            PhysicalPoint = physicalPoint;
        }

        public Point PhysicalPoint { get; private set; }
    }

    /// <summary>
    /// Raised when the chart's visible range changes by a zoom.
    /// </summary>
    public class ChartZoomEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A Cartesian chart. It draws nothing: it holds its series and axes so callers can set and read them.
    /// </summary>
    public class Chart : Control
    {
        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register(
            "XAxis", typeof(ChartAxis), typeof(Chart), new PropertyMetadata(null));

        public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register(
            "YAxis", typeof(ChartAxis), typeof(Chart), new PropertyMetadata(null));

        public static readonly DependencyProperty ZoomModeProperty = DependencyProperty.Register(
            "ZoomMode", typeof(ZoomMode), typeof(Chart), new PropertyMetadata(ZoomMode.None));

        private readonly ObservableCollection<DataSeries> series = new ObservableCollection<DataSeries>();

        private readonly ObservableCollection<ChartAxis> alternativeYAxes = new ObservableCollection<ChartAxis>();

        public Chart()
        {
            XAxis = new ChartAxis();
            YAxis = new ChartAxis();
            series.CollectionChanged += OnSeriesCollectionChanged;
        }

        public event EventHandler<ChartMouseEventArgs> ChartMouseLeftButtonUp;

        public event EventHandler<ChartZoomEventArgs> ChartZoomed;

        /// <summary>
        /// Raised after the series' data has been laid out.
        /// </summary>
        public event EventHandler FinishedPlottingData;

        public ObservableCollection<DataSeries> Series
        {
            get { return series; }
        }

        public ChartAxis XAxis
        {
            get { return (ChartAxis)GetValue(XAxisProperty); }
            set { SetValue(XAxisProperty, value); }
        }

        public ChartAxis YAxis
        {
            get { return (ChartAxis)GetValue(YAxisProperty); }
            set { SetValue(YAxisProperty, value); }
        }

        /// <summary>
        /// Further Y axes; a series picks one by its YAxisTitle.
        /// </summary>
        public ObservableCollection<ChartAxis> AlternativeYAxes
        {
            get { return alternativeYAxes; }
        }

        public ZoomMode ZoomMode
        {
            get { return (ZoomMode)GetValue(ZoomModeProperty); }
            set { SetValue(ZoomModeProperty, value); }
        }

        /// <summary>
        /// The Y axis a series with the given YAxisTitle is plotted against.
        /// </summary>
        internal ChartAxis FindYAxis(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return YAxis;
            }

            return alternativeYAxes.FirstOrDefault(a => a.Title == title) ?? YAxis;
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ChartMouseLeftButtonUp?.Invoke(this, new ChartMouseEventArgs(e.GetPosition(this)));
        }

        private void OnSeriesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (DataSeries old in e.OldItems)
                {
                    old.Owner = null;
                }
            }

            if (e.NewItems != null)
            {
                foreach (DataSeries added in e.NewItems)
                {
                    added.Owner = this;
                }
            }

            FinishedPlottingData?.Invoke(this, EventArgs.Empty);
        }
    }
}
