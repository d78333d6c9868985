/*
 * Declares what a cursor needs from its chart: plot size, the focused point, value labels, the
 * traces and series shown, and conversion between data and screen coordinates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Normevex.Core.Domain.CMS;
using Mindscape.WpfElements.Charting;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public interface ICursorHost
    {
        // Utilities
        double ChartActualWidth { get; }
        double ChartActualHeight { get; }

        /// <summary>
        /// Focus keeps a screen point together with the sample and trace it came from, so the three
        /// are set and read as one value.
        /// </summary>
        Tuple<Point, DataSample, Trace> Focus { get; set; }
        ChartValueDisplay GetLabel(Trace trace, string cursorName, Guid type, int order = 0);
        IEnumerable<Trace> GetConfig();
        Control GetSeriesControl(Trace trace);

        Point ToScreenCoordinates(Trace trace, DataSample sample);
        Point ToScreenCoordinates(Trace trace, DataSample sample, Control seriesControl);
        Point ToScreenCoordinates(Trace trace, double x, double y);
        Point ToScreenCoordinates(Control seriesControl, double x, double y);
        Point ToLogicalCoordinates(Trace trace, double x, double y);
        Point SamplesLogicalPoint(Trace trace, DataSample found);
        List<DataSeries> GetSeries();
    }
}
