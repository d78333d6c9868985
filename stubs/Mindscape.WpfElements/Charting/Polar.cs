// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    using System;
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using Mindscape.WpfElements.Charting.Axes;

    /// <summary>
    /// A point in polar data values: Rho is the distance from the centre, Theta the angle in degrees.
    /// </summary>
    public struct PolarPoint
    {
        public PolarPoint(double rho, double theta)
        {
            Rho = rho;
            Theta = theta;
        }

        public double Rho { get; }

        public double Theta { get; }
    }

    /// <summary>
    /// Raised for a mouse button on a polar chart; PhysicalPoint is relative to the chart.
    /// </summary>
    public class PolarChartMouseEventArgs : EventArgs
    {
        public PolarChartMouseEventArgs(Point physicalPoint)
        {
            PhysicalPoint = physicalPoint;
        }

        public Point PhysicalPoint { get; private set; }
    }

    /// <summary>
    /// An axis of a polar chart. Minimum and Maximum are objects and start as NaN.
    /// </summary>
    public abstract class PolarAxis : Control
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(object), typeof(PolarAxis), new PropertyMetadata(double.NaN, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(object), typeof(PolarAxis), new PropertyMetadata(double.NaN, OnRangeChanged));

        public static readonly DependencyProperty ValueConverterProperty = DependencyProperty.Register(
            "ValueConverter", typeof(AxisValueConverter), typeof(PolarAxis), new PropertyMetadata(null));

        /// <summary>
        /// Raised when the axis range changes.
        /// </summary>
        public event EventHandler AxisUpdated;

        public object Minimum
        {
            get { return GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public object Maximum
        {
            get { return GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public AxisValueConverter ValueConverter
        {
            get { return (AxisValueConverter)GetValue(ValueConverterProperty); }
            set { SetValue(ValueConverterProperty, value); }
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var axis = (PolarAxis)d;
            axis.AxisUpdated?.Invoke(axis, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The radial (amplitude) axis of a polar chart.
    /// </summary>
    public class RhoAxis : PolarAxis
    {
    }

    /// <summary>
    /// The angular axis of a polar chart, in degrees.
    /// </summary>
    public class ThetaAxis : PolarAxis
    {
    }

    /// <summary>
    /// A series of a polar chart. It draws nothing: it holds its items and the bindings that read
    /// rho and theta from each item.
    /// </summary>
    public abstract class PolarSeries : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(PolarSeries), new PropertyMetadata(null));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(PolarSeries), new PropertyMetadata(null));

        public static readonly DependencyProperty SeriesBrushProperty = DependencyProperty.Register(
            "SeriesBrush", typeof(Brush), typeof(PolarSeries), new PropertyMetadata(null));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public Brush SeriesBrush
        {
            get { return (Brush)GetValue(SeriesBrushProperty); }
            set { SetValue(SeriesBrushProperty, value); }
        }

        public BindingBase RhoBinding { get; set; }

        public BindingBase ThetaBinding { get; set; }

        /// <summary>
        /// The chart whose Series holds this series.
        /// </summary>
        internal PolarChart Owner { get; set; }

        /// <summary>
        /// Converts a polar point in data values to a point on the chart, in device-independent pixels:
        /// the centre of the chart plus rho (scaled by the rho axis maximum) at angle theta, counter-clockwise
        /// from the positive X direction.
        /// </summary>
        public Point ConvertLogicalToPhysicalPoint(PolarPoint logical)
        {
            if (Owner == null || Owner.ActualWidth <= 0 || Owner.ActualHeight <= 0)
            {
                return new Point(logical.Rho, logical.Theta);
            }

            var radius = Math.Min(Owner.ActualWidth, Owner.ActualHeight) / 2;
            var maximum = ChartAxis.ToDouble(Owner.RhoAxis.Maximum);
            var scale = double.IsNaN(maximum) || maximum == 0 ? 1 : radius / maximum;
            var angle = logical.Theta * Math.PI / 180;
            var distance = logical.Rho * scale;
            return new Point(
                (Owner.ActualWidth / 2) + (distance * Math.Cos(angle)),
                (Owner.ActualHeight / 2) - (distance * Math.Sin(angle)));
        }
    }

    public abstract class PolarLineSeriesBase : PolarSeries
    {
        public static readonly DependencyProperty LineStyleProperty = DependencyProperty.Register(
            "LineStyle", typeof(Style), typeof(PolarLineSeriesBase), new PropertyMetadata(null));

        public Style LineStyle
        {
            get { return (Style)GetValue(LineStyleProperty); }
            set { SetValue(LineStyleProperty, value); }
        }
    }

    /// <summary>
    /// A polar series drawn as a line; IsClosed joins the last point to the first.
    /// </summary>
    public class PolarLineSeries : PolarLineSeriesBase
    {
        public static readonly DependencyProperty IsClosedProperty = DependencyProperty.Register(
            "IsClosed", typeof(bool), typeof(PolarLineSeries), new PropertyMetadata(false));

        public bool IsClosed
        {
            get { return (bool)GetValue(IsClosedProperty); }
            set { SetValue(IsClosedProperty, value); }
        }
    }

    public abstract class PolarPointSeriesBase : PolarSeries
    {
        public static readonly DependencyProperty SymbolStyleProperty = DependencyProperty.Register(
            "SymbolStyle", typeof(Style), typeof(PolarPointSeriesBase), new PropertyMetadata(null));

        public Style SymbolStyle
        {
            get { return (Style)GetValue(SymbolStyleProperty); }
            set { SetValue(SymbolStyleProperty, value); }
        }
    }

    public class PolarScatterSeries : PolarPointSeriesBase
    {
    }

    /// <summary>
    /// A polar chart. It draws nothing: it holds its series and axes.
    /// </summary>
    public class PolarChart : Control
    {
        public static readonly DependencyProperty RhoAxisProperty = DependencyProperty.Register(
            "RhoAxis", typeof(RhoAxis), typeof(PolarChart), new PropertyMetadata(null));

        public static readonly DependencyProperty ThetaAxisProperty = DependencyProperty.Register(
            "ThetaAxis", typeof(ThetaAxis), typeof(PolarChart), new PropertyMetadata(null));

        private readonly ObservableCollection<PolarSeries> series = new ObservableCollection<PolarSeries>();

        public PolarChart()
        {
            RhoAxis = new RhoAxis();
            ThetaAxis = new ThetaAxis();
            series.CollectionChanged += OnSeriesCollectionChanged;
        }

        public event EventHandler<PolarChartMouseEventArgs> ChartMouseLeftButtonUp;

        public ObservableCollection<PolarSeries> Series
        {
            get { return series; }
        }

        public RhoAxis RhoAxis
        {
            get { return (RhoAxis)GetValue(RhoAxisProperty); }
            set { SetValue(RhoAxisProperty, value); }
        }

        public ThetaAxis ThetaAxis
        {
            get { return (ThetaAxis)GetValue(ThetaAxisProperty); }
            set { SetValue(ThetaAxisProperty, value); }
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ChartMouseLeftButtonUp?.Invoke(this, new PolarChartMouseEventArgs(e.GetPosition(this)));
        }

        private void OnSeriesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (PolarSeries old in e.OldItems)
                {
                    old.Owner = null;
                }
            }

            if (e.NewItems != null)
            {
                foreach (PolarSeries added in e.NewItems)
                {
                    added.Owner = this;
                }
            }
        }
    }
}
