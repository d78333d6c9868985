/*
 * Orders plots by container type and lays them out on a grid. Sort ranks each plot through
 * ContainerOrderMap, with text and flag tie-breakers. Paginate then assigns row, column and spans
 * to one plot per call, threading a shared counter through ref count so consecutive calls fill the
 * grid in order.
 */
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core;

namespace Normevex.CoreDisplay.ViewModels
{
    public class Paginator : IPaginator
    {

        #region public Plot Paginate(Plot plot, ref int count, int rowCount, int columnCount)
        /// <summary>
        /// Lower values sort first. Sort looks up every plot's type here, so a type without an
        /// entry makes Sort throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<PlotTypes, Int32> ContainerOrderMap = new Dictionary<PlotTypes, Int32>
        {
            { PlotTypes.TopmostContainer, -3 }, // 0x40000000 - IsPopup
            { PlotTypes.FeaturedContainer, -2 }, // 4 - Promoted
            { PlotTypes.RankContainer, -1 }, // 4096 - IsRanked
            { PlotTypes.TopContainer, 0 }, // 128 - Top Trend
            { PlotTypes.PerformanceContainer, 1 }, // 8 - Performance
            { PlotTypes.TrendContainer, 2 }, // 2 - Trend
            { PlotTypes.StreamingContainer, 4 }, // 256 - IsStreaming
            { PlotTypes.InsightContainer, 5 }, // 2048 - IsInsight
            { PlotTypes.TimelineContainer, 6 }, // 512 - IsTimeline
            { PlotTypes.GalleryContainer, 7 }, // 64 - IsGallery
            { PlotTypes.JournalContainer, 8 }, // 8192 - IsJournal
            { PlotTypes.ClipboardContainer, 9 }, // 16384 - IsClipboard
            { PlotTypes.PreferenceContainer, 11 }, // 8388608 - IsPreferences
            { PlotTypes.SchedulerContainer, 12 }, // 134217728 - IsScheduler
            { PlotTypes.LibraryContainer, 13 }, // 33554432 - IsLibrary
            { PlotTypes.TOPView, 14 }, // 131072 - IsTOPView
            { PlotTypes.TOPNotification, 15 }, // 262144 - IsTOPNotifications
            { PlotTypes.ListContainer, 16 }, // 524288 - IsListContainer
            { PlotTypes.Popup, 17 }, // 16
            { PlotTypes.Labeled, 18 }, // 2097152
            { PlotTypes.Imported, 19 }, // 4194304
            { PlotTypes.Administration, 20 }, // 268435456
            { PlotTypes.Logger, 21 }, // 536870912
            // These should come last in order if available.
            { PlotTypes.BottomContainer, 22 }, // 32
        };

        /// <summary>
        /// Places a plot in a grid of two-unit cells and advances count by two. The grid row comes
        /// from the quotient and the column from the remainder.
        /// </summary>
        public Plot Paginate(Plot plot, ref int count, int rowCount, int columnCount)
        {
            // An odd count is rounded up, so every plot starts on an even slot.
            if (!count.IsEven())
            {
                count++;
            }

            int columnRemainder;
            // A grid row holds columnCount * 2 slots and spans two row units. Example: columnCount
            // 2, count 6 gives DivRem(6, 4) = 1 remainder 2, so row 2, column 2; the next call,
            // count 8, gives row 4, column 0. A columnCount of zero makes DivRem throw.
            var rowIndex = Math.DivRem(count, columnCount * 2, out columnRemainder) * 2;

            if (columnCount == 1 && plot.IsHalfPlot)
            {
                columnRemainder *= 2;
            }

            plot.Row = rowIndex;
            plot.Column = columnRemainder;

            // A single-row grid gives each plot two row units and a single-column grid four column
            // units; otherwise a plot takes one row and two column units.
            plot.RowSpan = rowCount <= 1 ? 2 : 1;
            plot.ColumnSpan = columnCount <= 1 ? 4 : 2;
            count += 2;

            return plot;
        }

        /// <summary>
        /// Equal ranks are ordered by Description, then Title, then IsFrozen and IsFlagged with
        /// false first.
        /// </summary>
        public static List<Plot> Sort(IEnumerable<Plot> plots)
        {
            return plots.OrderBy(plot => ContainerOrderMap[plot.Type])
                        .ThenBy(plot => plot.Description)
                        .ThenBy(plot => plot.Title)
                        .ThenBy(plot => plot.IsFrozen)
                        .ThenBy(plot => plot.IsFlagged)
                        .ToList();
        }
        #endregion

    }
}
