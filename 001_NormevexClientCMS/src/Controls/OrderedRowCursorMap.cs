/*
 * Holds processed rows as tuples of row number, speed, timestamp and State. The list is kept
 * ordered by speed or by time, depending on how AddRow was called. Lookups by row or by exact
 * timestamp are linear scans. GetClosestRow sorts a copy by time rather than relying on list
 * order. MutationCount goes up on each AddRow and each successful SetRow, and ClearData sets it
 * back to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls
{
    public class OrderedRowCursorMap : List<Tuple<int, double, DateTime, State>>
    {
        public int MutationCount = 0;

        public void SetRow(int row, double speed, DateTime timeStamp, in State state)
        {
            // Only updates a row that exists. An unknown row is ignored and MutationCount stays
            // the same. The entry keeps its list position even if the new speed or time breaks the
            // sort order.
            var rowTuple = GetRowTuple(row);
            if (rowTuple != null)
            {
                var index = IndexOf(rowTuple);
                this[index] = Tuple.Create(rowTuple.Item1, speed, timeStamp, state);
                MutationCount++;
            }
        }


        public double GetRowSpeed(int row)
        {
            var tup = GetRowTuple(row);
            return tup == null ? 0 : tup.Item2;
        }

        public DateTime GetRowTime(int row)
        {
            var tup = GetRowTuple(row);
            // A missing row yields DateTime.Now, so repeated calls give different results.
            return tup == null ? DateTime.Now : tup.Item3;
        }

        public State GetRowState(int row)
        {
            var tup = GetRowTuple(row);
            return tup == null ? State.Empty : tup.Item4;
        }

        public bool RowProcessed(int row)
        {
            return GetRowTuple(row) != null;
        }

        /// <summary>
        /// Returns -1 unless an entry has exactly the given Ticks. If several entries match, the
        /// first in list order wins.
        /// </summary>
        public int GetRow(DateTime time)
        {
            var index = -1;
            var positionToInsert = GetPosition(time);
            if (positionToInsert != -1)
                index = this[positionToInsert].Item1;
            return index;
        }

        public void AddRow(int row, double newSpeed, DateTime newTime, in State state, bool speedOrderInsertion = false)
        {
            var inserted = false;

            //put the items in the order of speeds or times, so we can find the minimum and maximum faster.
            // when we delete any record we can just remove the item without re-sorting
            var speeds = speedOrderInsertion ? GetRowSpeeds() : GetRowTimeTicks();
            // Inserts before the first entry whose key is strictly greater, so equal keys go after
            // the existing ones. For example, with speeds 1, 3, 3, 5, a new speed of 3 lands at
            // index 3. Keeping the order depends on using the same key mode on every call.
            var positionToInsert = 0;
            for (var i = 0; i < speeds.Count; i++)
            {
                var shouldPlace = speedOrderInsertion ? speeds[i] > newSpeed : speeds[i] > newTime.Ticks;
                if (shouldPlace)
                {
                    Insert(positionToInsert, Tuple.Create(row, newSpeed, newTime, state));
                    inserted = true;
                    break;
                }
                positionToInsert++;
            }

            // Nothing greater was found, which includes an empty list, so the entry is appended at
            // the end.
            if (!inserted)
                Insert(Count, Tuple.Create(row, newSpeed, newTime, state));
            MutationCount++;
        }

        public void ClearData()
        {
            MutationCount = 0;
            Clear();
        }

        public int GetClosestRow(DateTime target)
        {
            var before = new Tuple<int, double, DateTime, State>(0, 0, DateTime.MinValue, State.Empty);
            var after = new Tuple<int, double, DateTime, State>(0, 0, DateTime.MinValue, State.Empty);

            // Stops with after on the first entry at or past target and before on the entry just
            // ahead of it.
            foreach (var unused in this.OrderBy<Tuple<int, double, DateTime, State>, DateTime>(x => x.Item3))
            {
                after = unused;
                if (unused.Item3 >= target)
                    break;
                before = unused;
            }

            // When every entry is earlier than target, the last one is returned. On an empty map
            // the placeholder gives 0.
            if (after.Item3 < target)
                return after.Item1;

            // If the first entry is already at or past target, before is still the MinValue
            // placeholder, so spanBefore is huge and after wins. Ties also go to after: with
            // entries at 10:00 and 10:04 and a target of 10:02, the 10:04 row is returned.
            var spanBefore = target - before.Item3;
            var spanAfter = after.Item3 - target;

            if (spanBefore < spanAfter)
                return before.Item1;
            return after.Item1;
        }

        public bool HasRow(int row)
        {
            return this.Any(item => item.Item1 == row);
        }

        private Tuple<int, double, DateTime, State> GetRowTuple(int row)
        {
            return this.FirstOrDefault(tup => tup.Item1 == row);
        }

        private List<double> GetRowSpeeds()
        {
            return this.Select(rowTuple => rowTuple.Item2).ToList();
        }

        private List<double> GetRowTimeTicks()
        {
            return this.Select(rowTuple => (double) rowTuple.Item3.Ticks).ToList();
        }

        private int GetPosition(DateTime time)
        {
            var index = -1;

            // Matches on exact Ticks only, so a time that falls between entries gives -1.
            var rows = this.FirstOrDefault(tup => tup.Item3.Ticks == time.Ticks);

            if (rows != null)
                index = IndexOf(rows);
            return index;
        }
    }
}
