// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// One item of a series' ItemsSource; the item is its DataContext.
    /// </summary>
    public class DataPoint : Control
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected", typeof(bool), typeof(DataPoint), new PropertyMetadata(false, OnIsSelectedChanged));

        private readonly DataSeries series;

        internal DataPoint(DataSeries series, object item)
        {
            this.series = series;
            DataContext = item;
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// The item's value read through the series' XBinding.
        /// </summary>
        public object XObject
        {
            get { return BindingEvaluator.Evaluate(series.XBinding, DataContext); }
        }

        /// <summary>
        /// The item's value read through the series' YBinding.
        /// </summary>
        public object YObject
        {
            get { return BindingEvaluator.Evaluate(series.YBinding, DataContext); }
        }

        /// <summary>
        /// Where the point lies on the chart, in device-independent pixels.
        /// </summary>
        public Point ScreenPosition
        {
            get
            {
                var logical = new Point(ChartAxis.ToDouble(XObject), ChartAxis.ToDouble(YObject));
                return series.ConvertLogicalToPhysicalPoint(logical);
            }
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var point = (DataPoint)d;
            if ((bool)e.NewValue)
            {
                point.series.SelectedDataPoint = point;
            }
            else if (point.series.SelectedDataPoint == point)
            {
                point.series.SelectedDataPoint = null;
            }
        }
    }
}
