/*
 * Declares the grid and chart access a 3D cursor needs: row and column counts, per-row speed,
 * time, state and styling, order values per cell, and point lookups on the underlying
 * LightningChart.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Arction.WPF.LightningChartUltimate;
using Arction.WPF.LightningChartUltimate.Axes;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls.ThreeD
{
    public interface IThreeDHost
    {
        bool HasRow(int row);
        int ColumnCount();
        int RowCount();
        int GetXColumnForNegative(int row, int column);
        int GetXColumnForPositive(int row, int column);
        int FirstNonZeroRow();
        SolidColorBrush CursorXForeground { get; }
        SolidColorBrush CursorYForeground { get; }
        Tuple<double, double> YDataRange();
        int FindClosestColumn(double order, int row);
        double GetOrder(int row, int column);
        double GetRowSpeed(int row);
        DateTime GetRowTime(int row);
        State GetRowState(int row);
        void SetRowAttributes(int row, bool highlight, float width);
        /// <summary>
        /// Draw hands the LightningChartUltimate instance to a caller-supplied action instead of
        /// returning it, unlike GetRawHost.
        /// </summary>
        void Draw(Action<LightningChartUltimate> action);
        List<SeriesPoint3D> GetOrderPoints(double order);
        SeriesPoint3D GetOrderPoint(double order, int row);
        SurfacePoint GetPoint(int row, int column);
        LightningChartUltimate GetRawHost();
    }
}
