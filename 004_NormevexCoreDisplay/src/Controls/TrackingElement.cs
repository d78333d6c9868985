/*
 * Tracking element for a Cartesian Chart. Initialize finds the enclosing Chart and subscribes to
 * its size, click, key, zoom, mouse-wheel, series, plotting and mouse-move events, and Cleanup
 * removes the same handlers. Cursor drag canvases are kept in a registry filled through
 * RegisterCanvas. Drag canvases look each other up by name in Order, and selecting a canvas
 * activates the cursor of that name. Chart clicks and canvas drops both end in ChartMouseUp with
 * physical coordinates. SidebandTrackingMouseUp first stores the sideband spacing in logical
 * units.
 */
namespace Normevex.CoreDisplay.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Cursors;
    using Normevex.Core;
    using Normevex.Core.Domain.CMS;
    using Mindscape.WpfElements.Charting;
    using Normevex.Core.Extensions;

    public class TrackingElement : BaseTrackingElement
    {
        private Chart chart;

        /// <summary>
        /// Holds every registered canvas. No method here removes entries.
        /// </summary>
        private List<CursorDragCanvas> DragCursorsCanvases;

        public TrackingElement()
        {
            this.DragCursorsCanvases = new List<CursorDragCanvas>();
        }

        public override void SetVisible(string name)
        {
            // Every canvas with a matching Name shows its dot. If no name matches, nothing
            // happens.
            this.DragCursorsCanvases.Where(x => x.Name == name).Each(x => { x.ShowDot = Visibility.Visible; });

        }

        public override ChartValueDisplay GetLabel(Trace trace, string cursorName, Guid type, int order)
        {
            return base.GetLabel(trace, cursorName, type, order);
        }

        public void RegisterCanvas(CursorDragCanvas canvas)
        {
            // Subscribing here means later selection changes on the canvas activate the cursor
            // with the canvas's name.
            canvas.OnIsSelectedChanged += this.CanvasIsSelectedChanged;
            this.DragCursorsCanvases.Add(canvas);
        }

        private void CanvasIsSelectedChanged(object sender, EventArgs e)
        {
            var selCanvas = sender as CursorDragCanvas;
            if (selCanvas == null) return;
            // Only a change to selected activates a cursor. Deselection does nothing.
            if (selCanvas.IsSelected == true)
            {
                this.ActivateCursor(selCanvas.Name);
            }
        }

        public void SidebandTrackingMouseUp(Point point, double difference)
        {
            // Requires a cursor in Cursors whose type id is SidebandType. Without one, it logs a
            // warning and returns without processing the click.
            var sidebandCursor = Cursors.FirstOrDefault(c => c.CursorTypeId == SidebandCursor.SidebandType) as SidebandCursor;
            if (sidebandCursor == null)
            {
                Log.AtWarning("Sideband cursor type not found in list");
                return;
            }

            // The first trace config is used for the conversion. An empty list aborts with a
            // warning.
            var config = GetConfig().FirstOrDefault();
            if (config == null)
            {
                Log.AtWarning("Trace list is empty");
                return;
            }

            // The physical spacing is converted as if it were an x coordinate, so the axis minimum
            // is then subtracted to leave a width. For example, if 40 converts to 1050 on an axis
            // starting at 1000, Difference becomes 50.
            sidebandCursor.Difference = ToLogicalCoordinates(config, difference, 0).X;
            sidebandCursor.Difference -= ChartXAxisActualMinimum;

            // Difference has to be set before this call so the sideband cursor uses the new
            // spacing.
            ChartMouseUp(point);
        }

        public override Point ToPhysicalPoint(Trace trace, Point logical)
        {
            Control control;
            // A null trace, a null map or an unregistered trace id all yield (0, 0).
            if (trace.IsNull() || LineSeries.IsNull() || !LineSeries.TryGetValue(trace.Id, out control))
            {
                return new Point();
            }

            var series = control as DataSeries;

            // A registered control that is not a DataSeries also yields (0, 0).
            return series.IsNull() ? new Point() : series.ConvertLogicalToPhysicalPoint(logical);
        }


        protected override void InitializeLineSeries()
        {
            this.LineSeries = new Dictionary<Guid, Control>();

            foreach (DataSeries series in this.chart.Series)
            {
                AddLineSeries(series);
            }
        }

        protected override void Cleanup()
        {
            if (this.chart != null)
            {
                this.chart.SizeChanged -= this.Chart_SizeChanged;
                this.chart.ChartMouseLeftButtonUp -= this.Chart_ChartMouseLeftButtonUp;
                this.chart.KeyDown -= ChartKeyDown;
                this.chart.ChartZoomed -= this.ChartZoomed;
                this.chart.PreviewMouseWheel -= this.OnPreviewMouseWheel;
                this.chart.Series.CollectionChanged -= this.Series_CollectionChanged;
                this.chart.FinishedPlottingData -= ReloadCursors;
                this.chart.MouseMove -= this.Chart_MouseMove;
            }
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only sets the flag. Nothing in this class clears it.
            this.IsMouseWheeled = true;
        }


        protected override void Initialize()
        {
            this.chart = FindAncestor<Chart>(this);

            this.chart.SizeChanged += this.Chart_SizeChanged;
            this.chart.ChartMouseLeftButtonUp += Chart_ChartMouseLeftButtonUp;
            this.chart.KeyDown += ChartKeyDown;
            this.chart.ChartZoomed += this.ChartZoomed;
            this.chart.PreviewMouseWheel += this.OnPreviewMouseWheel;
            this.chart.Series.CollectionChanged += this.Series_CollectionChanged;
            this.chart.FinishedPlottingData += ReloadCursors;
            this.chart.MouseMove += this.Chart_MouseMove;
        }

        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
        }

        public override double ChartActualWidth
        {
            get { return this.chart != null ? this.chart.ActualWidth : 0; }
        }

        public override double ChartActualHeight
        {
            get { return this.chart != null ? this.chart.ActualHeight : 0; }
        }

        public Chart Chart
        {
            get { return this.chart; }
        }

        public double ChartXAxisActualMinimum
        {
            // Falls back to the configured Minimum when ActualMinimum is null.
            // ChartXAxisActualMaximum does the same with Maximum.
            get { return this.chart.XAxis.ActualMinimum != null ? (double) this.chart.XAxis.ActualMinimum : (double)this.chart.XAxis.Minimum; }
        }

        public double ChartXAxisActualMaximum
        {
            get { return this.chart.XAxis.ActualMaximum != null ? (double)this.chart.XAxis.ActualMaximum : (double)this.chart.XAxis.Maximum; }
        }

        protected override bool IsChartVisible()
        {
            return this.chart != null && this.chart.IsVisible;
        }


        protected override double YValue(Trace trace, DataSample found)
        {
            var val = found.GetYValue(GetYPath(trace));
            // A missing Y value at the trace's path reads as 0.
            return val != null ? (double) val : 0;
        }


        protected override double XValue(string path, DataSample found)
        {
            // The value at path goes through the X axis converter when one is set. Otherwise it is
            // cast straight to double.
            double dateTimeValue = this.chart.XAxis.ValueConverter != null ? (double)this.chart.XAxis.ValueConverter.GetDataObjectAt((double)found.GetValue(path)) : (double)found.GetValue(path);
            return dateTimeValue;
        }

        protected override void ChartFocus()
        {
            this.chart.Focus();
        }


        protected override bool IsRealSeries(Control control)
        {
            return control is PointSeriesBase;
        }

        /// <summary>
        /// Cartesian displays keep the origins they already have. Unlike the polar element, no
        /// adjustment is made here.
        /// </summary>
        protected override void FinalizeDisplay(IEnumerable<ChartValueDisplay> displays)
        {

        }


        private void Chart_ChartMouseLeftButtonUp(object sender, ChartMouseEventArgs e)
        {
            ChartMouseUp(e.PhysicalPoint);
        }


        #region Canvas Functions

        public List<CursorDragCanvas> GetCanvases(string canvasType)
        {
            // Filters by Name, sorts by Order, and returns a new list rather than the registry
            // itself.
            return this.DragCursorsCanvases.Where(canvas => canvas.Name == canvasType).OrderBy(canvas => canvas.Order).ToList();
        }

        public void ClearSelection()
        {
            // Deselects every registered canvas, whatever its name.
            foreach (var dragCanvas in this.DragCursorsCanvases)
            {
                dragCanvas.IsSelected = false;
            }
        }
        #endregion Canvas Functions


    }
}
