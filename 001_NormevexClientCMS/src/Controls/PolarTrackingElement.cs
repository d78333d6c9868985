/*
 * Adds value tracking to a polar chart by adapting BaseTrackingElement's hooks to a PolarChart
 * ancestor. Initialize finds that chart and subscribes to its size, mouse, key, series and axis
 * events, and Cleanup removes the same handlers. Conversions between logical and physical points
 * both subtract the same 25-unit offset on each axis. This keeps chart mouse positions and
 * converted sample positions in one coordinate space.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using Normevex.Client.CMS.Controls.Cursors;
using Normevex.Core.Domain.CMS;
using Mindscape.WpfElements.Charting;
using ChartValueDisplay = Normevex.Core.Domain.CMS.ChartValueDisplay;

namespace Normevex.Client.CMS.Controls
{
    public class PolarTrackingElement : BaseTrackingElement
    {
        public const double XAdjustmentHack = 25;
        public const double YAdjustmentHack = 25;
        private PolarChart chart;

        /// <summary>
        /// Reports 0 for width and height while no chart has been found yet.
        /// </summary>
        public override double ChartActualWidth => chart?.ActualWidth ?? 0;

        public override double ChartActualHeight => chart?.ActualHeight ?? 0;

        /// <summary>
        /// Registers a single PolarCursor using the "PolarLine" template, with no vertical line
        /// added.
        /// </summary>
        public PolarTrackingElement()
        {
            Cursors.Add(new PolarCursor {Template = "PolarLine", AddVertical = false});
        }

        /// <summary>
        /// For a PolarLineSeries, the library converts the point and the result is shifted by 25 on
        /// each axis; e.g. a physical (200, 140) becomes (175, 115). Any other control yields (0,
        /// 0).
        /// </summary>
        public override Point ToPhysicalPoint(Point logical, Control seriesControl)
        {
            if (seriesControl is PolarLineSeries polarLineSeries)
            {
                var poleLinePoint = polarLineSeries.ConvertLogicalToPhysicalPoint(new PolarPoint(logical.X, logical.Y));
                return new Point(poleLinePoint.X - XAdjustmentHack, poleLinePoint.Y - YAdjustmentHack);
            }

            return new Point();
        }

        protected override void InitializeLineSeries()
        {
            LineSeries = new Dictionary<Guid, Control>();
            foreach (var series in chart.Series)
                AddLineSeries(series);
        }

        /// <summary>
        /// The null check lets Cleanup run safely before Initialize has found a chart.
        /// </summary>
        protected override void Cleanup()
        {
            if (chart != null)
            {
                chart.SizeChanged -= Chart_SizeChanged;
                chart.ChartMouseLeftButtonUp -= PolarMouseUp;
                chart.KeyDown -= ChartKeyDown;
                chart.Series.CollectionChanged -= Series_CollectionChanged;
                chart.ThetaAxis.AxisUpdated -= ReloadCursors;
                chart.RhoAxis.AxisUpdated -= ReloadCursors;
            }
        }

        /// <summary>
        /// Requires a PolarChart ancestor to be found, since every later line dereferences it.
        /// Updates on either axis re-run ReloadCursors.
        /// </summary>
        protected override void Initialize()
        {
            chart = FindAncestor<PolarChart>(this);
            chart.SizeChanged += Chart_SizeChanged;
            chart.ChartMouseLeftButtonUp += PolarMouseUp;
            chart.KeyDown += ChartKeyDown;
            chart.Series.CollectionChanged += Series_CollectionChanged;
            chart.ThetaAxis.AxisUpdated += ReloadCursors;
            chart.RhoAxis.AxisUpdated += ReloadCursors;
        }

        /// <summary>
        /// Applies the same 25-unit shift as ToPhysicalPoint; e.g. a click at (125, 80) becomes
        /// (100, 55).
        /// </summary>
        private void PolarMouseUp(object sender, PolarChartMouseEventArgs args)
        {
            ChartMouseUp(new Point(args.PhysicalPoint.X - XAdjustmentHack, args.PhysicalPoint.Y - YAdjustmentHack));
        }

        protected override bool IsChartVisible()
        {
            return chart != null && chart.IsVisible;
        }

        /// <summary>
        /// The logical point pairs the sample's Y with its Double value, and XValue and YValue
        /// below read those same two fields back.
        /// </summary>
        public override Point SamplesLogicalPoint(Trace trace, DataSample dataSample)
        {
            return new Point(dataSample.Y, dataSample.Double);
        }

        /// <summary>
        /// When the theta axis has a value converter, Double is passed through it. A null converter
        /// or a null result falls back to the raw Double.
        /// </summary>
        protected override double YValue(Trace trace, DataSample found)
        {
            return (double?) chart.ThetaAxis.ValueConverter?.GetDataObjectAt(found.Double) ?? found.Double;
        }

        protected override double XValue(string path, DataSample found)
        {
            return found.Y;
        }

        protected override void ChartFocus()
        {
            chart.Focus();
        }

        protected override bool IsRealSeries(Control control)
        {
            return control is PolarLineSeriesBase;
        }

        /// <summary>
        /// Each display's Origin is the series control's screen position minus the display point;
        /// e.g. an offset of (100, 50) and a point of (30, 20) give (70, 30).
        /// </summary>
        protected override void FinalizeDisplay(IEnumerable<ChartValueDisplay> displays)
        {
            foreach (var display in displays)
            {
                var offset = ToScreenCoordinates(GetSeriesControl(display.Trace), 0, 0);
                display.Origin = new Point(offset.X - display.Point.X, offset.Y - display.Point.Y);
            }
        }
    }
}
