/*
 * Declares a disposable cursor over a grid of rows and columns that steps by row or column or
 * jumps to a given cell, and can be drawn, hidden and asked for its position.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls.ThreeD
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
}
