/*
 * Defines the contract between a chart and its cursor types. A cursor type reacts to clicks, key
 * presses and refreshes and returns the value labels to show. To do this it asks its host for the
 * chart size, the configured traces, coordinate conversions and labels. The host also holds the
 * current focus as a point, sample and trace.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public interface ICursorHost
    {
        double ChartActualWidth { get; }
        double ChartActualHeight { get; }
        /// <summary>
        /// Focus has a setter, so any cursor can change it through the host and later calls see
        /// that value.
        /// </summary>
        Tuple<Point, DataSample, Trace> Focus { get; set; }
        ChartValueDisplay GetLabel(Trace trace, string cursorName, Guid type, int order);
        IEnumerable<Trace> GetConfig();
        Point ToScreenCoordinates(Trace trace, DataSample sample);
        Point ToScreenCoordinates(Trace trace, double x, double y);
        Point ToLogicalCoordinates(Trace trace, double x, double y);
        Point SamplesLogicalPoint(Trace trace, DataSample found);
    }

    public interface ICursorType
    {
        String Name { set; get; }
        Guid CursorTypeId { set; get; }
        bool IsActive { get; set; }
        /// <summary>
        /// Callers that pass only a host and a point get search set to true and useVertical set to
        /// false.
        /// </summary>
        IEnumerable<ChartValueDisplay> Click(ICursorHost host, Point target, bool search = true, bool useVertical = false);
        IEnumerable<ChartValueDisplay> PressKey(ICursorHost host, int keys);
        IEnumerable<ChartValueDisplay> Refresh(ICursorHost host, bool lastSample = false);
        Color ConvertToColor(long code);
        bool RefreshAll { set; get; }
    }

    public enum SearchDirection
    {
        Forward,
        Backward
    }
}
