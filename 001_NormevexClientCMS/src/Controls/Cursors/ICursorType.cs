/*
 * Defines a chart cursor driven by clicks, key presses and refreshes against an ICursorHost, each
 * returning the value labels to show; SearchDirection names the two ways a search can run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public enum SearchDirection { Forward, Backward }

    public interface ICursorType
    {
        string Name { get; set; }
        Guid CursorTypeId { get; set; }
        bool IsActive { get; set; }
        IEnumerable<ChartValueDisplay> Click(ICursorHost host, Point target, bool search = true,
            bool useVertical = false);
        IEnumerable<ChartValueDisplay> PressKey(ICursorHost host, int keys);
        IEnumerable<ChartValueDisplay> Refresh(ICursorHost host, bool lastSample = false);
        bool RefreshAll { get; set; }
    }
}
