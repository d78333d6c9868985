/*
 * Adapts the base tracking element to a polar chart. Initialize finds the enclosing PolarChart and
 * hooks its size, mouse-up, key, series and both axis-update events, and Cleanup unhooks the same
 * handlers. Logical and physical points are converted through the polar line series registered for
 * a trace. A fixed 25-unit shift is applied both to converted points and to clicked points, so the
 * two share one frame. The chart-dependent size and visibility members report zero or false until
 * a chart has been found.
 */
namespace Normevex.CoreDisplay.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using Normevex.Client.CMS.Controls.Cursors;
    using Normevex.Core;
    using Normevex.Core.Domain.CMS;
    using Mindscape.WpfElements.Charting;

    public class PolarTrackingElement : BaseTrackingElement
    {
        private PolarChart chart;

        /// <summary>
        /// Both values are subtracted from series-converted points and from click positions. For
        /// example, a series point at (125, 80) becomes (100, 55).
        /// </summary>
        public const double XAdjustmentHack = 25;
        public const double YAdjustmentHack = 25;

        

        public override double ChartActualWidth
        {
            get { return this.chart != null ? this.chart.ActualWidth : 0; }
        }

        public override double ChartActualHeight
        {
            get { return this.chart != null ? this.chart.ActualHeight : 0; }
        }

        public PolarTrackingElement() : base()
        {
            Cursors.Add(new PolarCursor{ Template = "PolarLine", AddVertical = false } );
        }

        public override Point ToPhysicalPoint(Trace trace, Point logical)
        {
            Control control;
            // A trace with no registered series gives the default point (0, 0) rather than an
            // error.
            if (this.LineSeries.TryGetValue(trace.Id, out control))
            {
                var newLogical = (control as PolarLineSeries).ConvertLogicalToPhysicalPoint(new PolarPoint(logical.X, logical.Y));

                return new Point(newLogical.X - XAdjustmentHack, newLogical.Y - YAdjustmentHack);
            }

            return new Point();
        }

        protected override void InitializeLineSeries()
        {
            // Replaces the map with an empty one before re-adding each series currently on the
            // chart.
            this.LineSeries = new Dictionary<Guid, Control>();

            foreach (PolarSeries series in this.chart.Series)
            {
                AddLineSeries(series);
            }
        }

        protected override void Cleanup()
        {
            // The chart field is only set by Initialize, so it is checked before anything is
            // unhooked.
            if(this.chart != null)
            {
                this.chart.SizeChanged -= this.Chart_SizeChanged;
                this.chart.ChartMouseLeftButtonUp -= this.PolarMouseUp;
                this.chart.KeyDown -= ChartKeyDown;
                this.chart.Series.CollectionChanged -= this.Series_CollectionChanged;
                this.chart.ThetaAxis.AxisUpdated -= ReloadCursors;
                this.chart.RhoAxis.AxisUpdated -= ReloadCursors;
            }
        }

        protected override void Initialize()
        {
            // Found by walking up from this element, so this element has to sit inside a
            // PolarChart. Updates on either axis reload the cursors.
            this.chart = FindAncestor<PolarChart>(this);

            this.chart.SizeChanged += this.Chart_SizeChanged;
            this.chart.ChartMouseLeftButtonUp += PolarMouseUp;
            this.chart.KeyDown += ChartKeyDown;
            this.chart.Series.CollectionChanged += this.Series_CollectionChanged;
            this.chart.ThetaAxis.AxisUpdated += ReloadCursors;
            this.chart.RhoAxis.AxisUpdated += ReloadCursors;
        }

        private void PolarMouseUp(object sender, PolarChartMouseEventArgs args)
        {
            // The same shift used in ToPhysicalPoint is applied here, so clicks line up with the
            // computed cursor positions.
            ChartMouseUp(new Point(
                args.PhysicalPoint.X - XAdjustmentHack, 
                args.PhysicalPoint.Y - YAdjustmentHack));
        }



        protected override bool IsChartVisible()
        {
            return this.chart != null && this.chart.IsVisible; 
        }

        public override Point SamplesLogicalPoint(Trace trace, DataSample dataSample)
        {

            // The sample's Y value goes in the X slot and its Double value in the Y slot. XValue
            // and YValue below read the same two fields.
            return new Point(dataSample.Y, dataSample.Double);
        }

        protected override double YValue(Trace trace, DataSample found)
        {
            // If the theta axis has a value converter, the Double value is mapped through it and
            // cast back to double. Otherwise it is returned unchanged.
            return this.chart.ThetaAxis.ValueConverter != null ? (double) this.chart.ThetaAxis.ValueConverter.GetDataObjectAt((double) found.Double) : found.Double;
        }


        protected override double XValue(string path, DataSample found)
        {
            return found.Y;
        }

        protected override void ChartFocus()
        {
            this.chart.Focus();
        }


        protected override bool IsRealSeries(Control control)
        {
            return control is PolarLineSeriesBase;
        }

        protected override void FinalizeDisplay(IEnumerable<ChartValueDisplay> displays)
        {
            foreach (var display in displays)
            {
                // Finds where the trace's logical origin (0, 0) lands on screen. Each display's
                // Origin becomes that screen point minus the display's own Point.
                var screen = ToScreenCoordinates(display.Trace, 0, 0);

                display.Origin = new Point(screen.X - display.Point.X, screen.Y - display.Point.Y);
            }
        }
    }
}
