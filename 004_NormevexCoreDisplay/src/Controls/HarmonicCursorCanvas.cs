/*
 * Keeps dragged harmonic cursors in step across related canvases, and stores per-row cursor
 * records ordered by time or speed. While a drag is in progress, HarmonicCursorCanvas shifts every
 * canvas that Tracking returns for this canvas's Name by the first-order offset times that
 * canvas's Order. On release it reports a point derived from the order-1 canvas back to Tracking.
 * OrderedRowCursorMap is a list of (row, speed, time, state, color) tuples looked up by row
 * number. AddRow inserts by key, and MutationCount counts row additions and time changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Normevex.Core;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Controls
{
    public class HarmonicCursorCanvas : CursorDragCanvas
    {
        /// <summary>
        /// The base canvas moves its own cursor first, then the tip is refreshed. The move is
        /// passed to other canvases only when a dragged element exists, a drag is active and a
        /// tracker is set; each early return leaves the other canvases untouched.
        /// </summary>
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            UpdateCursorTip(e);

            if (ElementBeingDragged == null)
                return;
            if (!isDragInProgress)
                return;

            //If we're dragging a harmonic cursor, we want to update the other activecursorcanvases the cursors are tracking.
            if (Tracking == null)
                return;

            //Update all harmonic cursor plots
            foreach (CursorDragCanvas c in Tracking.GetCanvases(Name))
            {
                if (modifyLeftOffset)
                {
                    // Offsets scale with each canvas's Order: with FirstOrderHorizOffset 10, an
                    // order-3 canvas moves its children by 30.
                    c.MoveChildrenLeft(FirstOrderHorizOffset * c.Order);
                }
                else
                {
                    c.MoveChildrenRight(FirstOrderHorizOffset * c.Order);
                }
            }
        }

        /// <summary>
        /// Turns the end of a drag into one release point for the tracker, taken from the order-1
        /// canvas among the tracked ones. With no tracker, or no such canvas, nothing is reported
        /// and the event is not marked handled.
        /// </summary>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            if (Tracking == null)
                return;

            CursorDragCanvas baseCan = Tracking.GetCanvases(Name).FirstOrDefault(x => x.Order == 1);
            if (baseCan == null)
                return;

            
            double mouseX, mouseY;
            Point ptr = baseCan.Position;
            mouseX = ptr.X;
            mouseY = ptr.Y;

            // The first-order offset is applied opposite to the drag side. With position X 200 and
            // offset 10, the left case gives 210 and the right case gives 190.
            if (modifyLeftOffset)
            { 
                mouseX += FirstOrderHorizOffset;
            }
            else
            {
                mouseX -= FirstOrderHorizOffset;
            }
            
            Tracking.ChartMouseUp(new Point(mouseX,mouseY));
            // Marking the event handled stops further handling of this release once the tracker
            // has been notified.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Each tuple is (row number, speed, time, state, color). Row lookups use the first tuple with
    /// that row number, so a duplicate row number hides the later ones.
    /// </summary>
    public class OrderedRowCursorMap : List<Tuple<int, double, DateTime, string, string>>
    {
        /// <summary>
        /// Incremented by AddRow and SetRowTime but not by SetRowSpeed, and reset to 0 only by
        /// ClearData, so comparing it shows whether rows or row times changed.
        /// </summary>
        public int MutationCount = 0;
        #region Ranges
        /// <summary>
        /// Uses the element count as the last row, treating rows as numbered from 1; an empty map
        /// gives 0.
        /// </summary>
        public int LastRow()
        {
            if (Count > 0)
            {
                return Count; //rows go from 1-count
            }
            return 0;
        }

        public int FirstRow()
        {
            return 0;
        }
        #endregion
        #region Settings
        /// <summary>
        /// Tuples are immutable, so the setter builds a replacement and writes it at the index of
        /// the found tuple; an unknown row is ignored.
        /// </summary>
        public void SetRowSpeed(int row, double speed)
        {
            var tup = GetRowTuple(row);
            if (tup.IsNotNull())
            {
                var idx = IndexOf(tup);
                this[idx] = Tuple.Create(tup.Item1, speed, tup.Item3, tup.Item4, tup.Item5);
            }
        }
        public void SetRowTime(int row, DateTime time)
        {
            var tup = GetRowTuple(row);
            if (tup.IsNotNull())
            {
                var idx = IndexOf(tup);
                this[idx] = Tuple.Create(tup.Item1, tup.Item2, time, tup.Item4, tup.Item5);
                MutationCount++; //effectively keeps track of any changes to the row time
            }
        }
        #endregion
        #region Retrieval
        public double GetRowSpeed(int row)
        {
            var tup = GetRowTuple(row);
            if (tup.IsNotNull())
            {
                return tup.Item2;
            }
            return 0.0;
        }
        public DateTime GetRowTime(int row)
        {
            var tup = GetRowTuple(row);
            if (tup.IsNotNull())
            {
                return tup.Item3;
            }
            // A missing row yields the current clock time rather than a sentinel, so use
            // RowProcessed to tell a missing row apart.
            return DateTime.Now;
        }
        public string GetRowState(int row)
        {
            var tup = GetRowTuple(row);
            if (tup.IsNotNull())
            {
                return tup.Item4;
            }
            return string.Empty;
        }
        public string GetRowColor(int row)
        {
            var tup = GetRowTuple(row);
            if (tup.IsNotNull())
            {
                return tup.Item5;
            }
            return string.Empty;
        }
        /// <summary>
        /// True when any tuple carries this row number; this is the same test as HasRow, done
        /// through the first-match lookup.
        /// </summary>
        public bool RowProcessed(int row)
        {
            var tup = GetRowTuple(row);
            if (tup.IsNotNull())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Needs an exact tick match on a stored time. It returns that tuple's row number, or -1
        /// when no time matches.
        /// </summary>
        public int GetRow(DateTime time) //time is DataTime.DateTime, not tick
        {
            int row = -1;
            var idx = GetPosition(time);
            if (idx != -1)
            {
                row = this[idx].Item1;
            }
            return row;
        }
        #endregion
        #region Processing and Modification
        /// <summary>
        /// Inserts before the first entry whose key is strictly greater, keyed by speed or by time
        /// ticks, so equal keys go after the existing ones. For speeds 1.0, 2.0, 3.0, a new 2.0
        /// lands at index 2. Order holds only if the list is already sorted by the chosen key.
        /// </summary>
        public void AddRow(int row, double newSpeed, DateTime newTime, string state, string color, bool speedOrderInsertion = false)
        {
            bool added = false;
            List<double> list = speedOrderInsertion ? GetRowSpeeds() : GetRowTimeTicks();
            int i = 0;
            foreach (double value in list)
            {
                bool insert = speedOrderInsertion ? value > newSpeed : value > newTime.Ticks;

                if (insert)
                {
                    Insert(i, Tuple.Create(row, newSpeed, newTime,state,color));
                    added = true;
                    break; //break because we found our new row index
                }
                i++;
            }

            // No greater key was found, which includes the empty list, so the row is appended.
            if (!added)
            {
                Insert(Count, Tuple.Create(row, newSpeed, newTime, state, color)); //Insert at the tail
            }

            MutationCount++; //effectively keeps track of any mutations to the rows
        }
        public void ClearData()
        {
            MutationCount = 0;
            Clear();
        }
        #endregion
        #region Helpers
        
        /// <summary>
        /// Walks entries in ascending time and stops at the first one at or after the target; lower
        /// holds the entry before it. With times 10:00 (row 5) and 10:10 (row 6) and a target of
        /// 10:04, 4 minutes is less than 6, so row 5 is returned; a tie returns the later row.
        /// </summary>
        public int GetClosestRow(DateTime target) //returns row number
        {
            var lower = new Tuple<int, double, DateTime, string, string>(0, 0.0, DateTime.MinValue, string.Empty, string.Empty);
            var higher = new Tuple<int, double, DateTime, string, string>(0, 0.0, DateTime.MinValue, string.Empty, string.Empty);
            foreach (var tup in this.OrderBy(x => x.Item3)) //put in asc. order
            {
                higher = tup;
                if (tup.Item3 >= target)
                {
                    break;
                }
                lower = tup;
            }

            // The target is later than every entry, so the latest row is returned. On an empty
            // map, any target after DateTime.MinValue returns the placeholder's row 0.
            if (higher.Item3 < target) //past all data
            {
                return higher.Item1;
            }


            // When the target precedes all entries, lower is still the DateTime.MinValue
            // placeholder, so its distance is huge and the first entry's row wins.
            bool returnLowerRow = (target - lower.Item3) < (higher.Item3 - target);
            if (returnLowerRow)
            {
                return lower.Item1;
            }
            else
            {
                return higher.Item1;
            }
        }
        public bool HasRow(int row)
        {
            return this.Any(item => item.Item1 == row);
        }
        #endregion
        #region private
        private Tuple<int, double, DateTime, string, string> GetRowTuple(int row)
        {
            return this.FirstOrDefault(tup => tup.Item1 == row);
        }
        private List<double> GetRowSpeeds()
        {
            return this.Select(rowTuple => rowTuple.Item2).ToList();
        }
        private List<double> GetRowTimeTicks()
        {
            // Ticks are cast to double so both sort keys share one list type for AddRow's
            // comparison.
            return this.Select(rowTuple => (double)rowTuple.Item3.Ticks).ToList();
        }
        private int GetPosition(DateTime time)
        {
            int pos = -1;
            // Finds the first tuple with exactly this time; IndexOf then locates it by tuple
            // equality.
            var tup = this.FirstOrDefault(tuple => tuple.Item3.Ticks == time.Ticks);
            if (tup.IsNotNull())
            {
                pos = IndexOf(tup);
            }
            return pos;
        }
        #endregion private
    }
}
