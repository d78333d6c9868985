/*
 * Declares a disposable cursor that steps over the rows and columns of a 3D grid, together with
 * the host it queries. The cursor moves by single row or column steps, or straight to a row or a
 * row and column. It reports its place as value labels and as a row and column pair, and it can be
 * drawn or hidden. The host answers grid size and per-row values, finds columns and points, and
 * runs drawing actions on the chart.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls.ThreeD
{
    public interface IThreeDCursor : IDisposable
    { 
        IEnumerable<ChartValueDisplay> GetCurrentPosition();

        void IncrementColumn();
        void DecrementColumn();
        void IncrementRow();
        void DecrementRow();

        void Draw();
        void Move(int row);
        void Move(int row, int column);
        void Hide();

        bool Visible { get; set; }

        Tuple<int, int> GetRowColumn();

        bool LinesChanged { get; set; }
    }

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
        string GetRowColor(int row);
        string GetRowState(int row);
        void SetRowAttributes(int row, bool hightlight, float width);
        /// <summary>
        /// Draw passes chart changes to the host as an action that receives the chart, while
        /// GetRawHost hands the chart itself out.
        /// </summary>
        void Draw(Action<Arction.WPF.LightningChartUltimate.LightningChartUltimate> action);
        List<Arction.WPF.LightningChartUltimate.SeriesPoint3D> GetOrderPoints(double order);
        Arction.WPF.LightningChartUltimate.SeriesPoint3D GetOrderPoint(double order, int row);
        Arction.WPF.LightningChartUltimate.SurfacePoint GetPoint(int row, int column);
        Arction.WPF.LightningChartUltimate.LightningChartUltimate GetRawHost();
    }
}
