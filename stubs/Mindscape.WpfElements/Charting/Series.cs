// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    using System.Windows;

    /// <summary>
    /// A series drawn as a line through its points; LineStyle styles the line's Path.
    /// </summary>
    public class LineSeries : DataSeries
    {
        public static readonly DependencyProperty LineStyleProperty = DependencyProperty.Register(
            "LineStyle", typeof(Style), typeof(LineSeries), new PropertyMetadata(null));

        public Style LineStyle
        {
            get { return (Style)GetValue(LineStyleProperty); }
            set { SetValue(LineStyleProperty, value); }
        }
    }

    /// <summary>
    /// A line series drawn as steps.
    /// </summary>
    public class StepSeries : LineSeries
    {
    }

    /// <summary>
    /// A series drawn as a symbol at each point.
    /// </summary>
    public abstract class PointSeriesBase : DataSeries
    {
        public static readonly DependencyProperty SymbolStyleProperty = DependencyProperty.Register(
            "SymbolStyle", typeof(Style), typeof(PointSeriesBase), new PropertyMetadata(null));

        public static readonly DependencyProperty SymbolSizeProperty = DependencyProperty.Register(
            "SymbolSize", typeof(double), typeof(PointSeriesBase), new PropertyMetadata(5.0));

        public Style SymbolStyle
        {
            get { return (Style)GetValue(SymbolStyleProperty); }
            set { SetValue(SymbolStyleProperty, value); }
        }

        public double SymbolSize
        {
            get { return (double)GetValue(SymbolSizeProperty); }
            set { SetValue(SymbolSizeProperty, value); }
        }
    }

    public class ScatterSeries : PointSeriesBase
    {
    }

    public enum BarRenderingMode
    {
        Clustered,
    }

    public enum DataPointSelectionMode
    {
        Nearest,
    }

    /// <summary>
    /// A series drawn as bars; BarSizeFactor is the share of the slot width a bar takes.
    /// </summary>
    public class BarSeries : DataSeries
    {
        public static readonly DependencyProperty BarRenderingModeProperty = DependencyProperty.Register(
            "BarRenderingMode", typeof(BarRenderingMode), typeof(BarSeries), new PropertyMetadata(BarRenderingMode.Clustered));

        public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register(
            "SelectionMode", typeof(DataPointSelectionMode), typeof(BarSeries), new PropertyMetadata(DataPointSelectionMode.Nearest));

        public static readonly DependencyProperty BarSizeFactorProperty = DependencyProperty.Register(
            "BarSizeFactor", typeof(double), typeof(BarSeries), new PropertyMetadata(1.0));

        public BarRenderingMode BarRenderingMode
        {
            get { return (BarRenderingMode)GetValue(BarRenderingModeProperty); }
            set { SetValue(BarRenderingModeProperty, value); }
        }

        public DataPointSelectionMode SelectionMode
        {
            get { return (DataPointSelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        public double BarSizeFactor
        {
            get { return (double)GetValue(BarSizeFactorProperty); }
            set { SetValue(BarSizeFactorProperty, value); }
        }
    }
}
