using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;


namespace Normevex.Core.Client.Helpers
{
    public static class Range
    {
        /// <summary>
        /// Takes the first and last non-null samples as they appear, so the list is expected to be
        /// in time order; a list with no non-null entries gives null.
        /// </summary>
        public static Range<DateTime> GetRange(IList<DataSample> samples)
        {
            var list = samples.Where(es => es.IsNotNull()).ToList();
            if (list.Any())
            {
                return new Range<DateTime>(list.First().DateTime, list.Last().DateTime);
            }
            return null;
        }

        /// <summary>
        /// Method to remove overlapping samples from the existingList and ensure we don't have any
        /// chance of providing duplicate data in our set
        /// </summary>
        /// <param name="existingList">Existing list (where method will remove items)</param>
        /// <param name="addList">The list you are adding to the new exining list; this acts as our sample range</param>
        /// <param name="logRemovals">bool to indicate we wish to log removal data</param>
        public static int RemoveOverlappingSamples(IList<DataSample> existingList, IList<DataSample> addList, bool logRemovals = false)
        {
            // Stays -1 when nothing overlaps and no fabricated tail needs removing.
            var removeToEndIndex = -1;

            var range = Range.GetRange(addList);

            if (range.IsNotNull())
            {
                for (int i = 0; i < existingList.Count; i++)
                {
                    // Fabricated samples are skipped, so only real data inside the new range marks
                    // where the cut starts.
                    if (existingList[i].IsNotNull() && !existingList[i].IsFabricated && range.Contains(existingList[i].DateTime))
                    {
                        removeToEndIndex = i;
                        break;
                    }
                }
            }

            // A fabricated tail is removed even when the new range overlaps nothing.
            removeToEndIndex = RemoveFabricatedSample(existingList, removeToEndIndex);

            // A non-short-circuit '&', so both sides are always evaluated; index 0 is not logged.
            if (removeToEndIndex > 0 & logRemovals)
                Log.AtDebug("Overlap List from index " + removeToEndIndex + existingList.PrettyPrint("", 1, new[] { "DateTime", "Status", "IsFabricated" }, false, false));

            return removeToEndIndex;
        }

        /// <summary>
        /// Removes the fabricated sample from list.
        /// </summary>
        /// <param name="existingList">Existing list.</param>
        /// <param name="removeToEndIndex">The remove to end index.</param>
        private static int RemoveFabricatedSample(IList<DataSample> existingList, int removeToEndIndex)
        {
            // Matches the tail written by ConditionInvalidDataUI: a null gap marker followed by a
            // fabricated end sample.
            if (existingList.Count >= 3
                && existingList.Last() != null && existingList.Last().IsFabricated
                && existingList[existingList.Count - 2] == null)
            {
                // With exactly three items only the fabricated sample is cut; otherwise the cut
                // starts at the null marker before it.
                int iPointRemove = existingList.Count == 3 ? existingList.Count - 1 : existingList.Count - 2;

                //make sure if the removeToEndIndex index is as far or farther removed than the fabricated index we dont want to hack there; its better to wipe the rest of the list.
                if (iPointRemove < removeToEndIndex || removeToEndIndex == -1)
                    removeToEndIndex = iPointRemove;
            }

            return removeToEndIndex;
        }

        /// <summary>
        /// Conditions and adds fabricated points for plotting DataPoints lists on the UI in a way that won't 
        /// confuse users by guessing absent DataPoints.  This is NOT meant for calculations and should be limited
        /// to a UI outlet.
        /// 
        /// This takes a list of datasamples (which should have a current state {of valid or invalid}).
        /// 
        /// Previous is an optional datasample to provide as a point of reference; ie if we have a previous point thats
        /// invalid and the current new item is valid, a gap marker is inserted before the current one.
        /// 
        /// A valid point following an invalid one gets a gap marker inserted before it, and consecutive invalid
        /// points are removed so only the first of a run of invalid points is kept.
        /// </summary>
        /// <param name="samples">List of datasamples to condition/sample</param>
        /// <param name="previous">Single datapoint to track last items state in case we need to add a fabricated "start" value only</param>
        /// <param name="rangeMax">Optional end of range; when set, a zero value at this time is added at the end of the list</param>
        /// <param name="includeFabricated">Whether the fabricated end value may be added</param>
        public static List<DataSample> ConditionInvalidDataUI(IList<DataSample> samples, DataSample previous, DateTime? rangeMax = null, bool includeFabricated = true)
        {
            // Works on a filtered copy, so the caller's list is left unchanged.
            var list = samples.Where(s => s.IsNotNull()).ToList();
            bool isFirstPointValid = list.Any() && list.First().Status.HasFlag(DataStatus.Valid);

            // The loop inserts and removes items while it runs, so the index is adjusted to keep
            // walking the same elements.
            for (int i = 0; i < list.Count; i++)
            {
                var status = list[i].Status.HasFlag(DataStatus.Valid);
                if (isFirstPointValid)
                {
                    //we have a previous and the current point is valid, but the previous point is bad, 
                    if (status && i == 0 && previous != null && !previous.Status.HasFlag(DataStatus.Valid))
                    {
                        //we need an INSERT to provide some range
                        list.Insert(i, null);
                    }
                }
                else
                {
                    if (status) //a valid point after an invalid one gets a gap marker before it
                    {
                        // After the insert, i points at the null and the next pass reaches the
                        // same valid sample again; by then the previous state has become valid, so
                        // no second marker is added.
                        list.Insert(i, null);
                    }
                    else //an invalid point after an invalid one
                    {
                        //keep the first point when there is no previous or the previous is valid
                        if (i == 0 && (previous == null || previous.Status.HasFlag(DataStatus.Valid)))
                            continue;

                        // For example, invalid, invalid, invalid becomes just the first invalid
                        // one, and i-- revisits the item that shifted into this slot.
                        list.RemoveAt(i);
                        i--;
                    }
                }

                isFirstPointValid = status;
            }

            if (includeFabricated && rangeMax.IsNotNull())
            {
                // The null keeps the chart from drawing a line from the last real sample to the
                // fabricated zero at rangeMax.
                list.Add(null);
                list.Add(new DataSample((DateTime)rangeMax, 0) { IsFabricated = true });
            }

            return list;
        }
    }

    /// <summary>
    /// An inclusive range; Start is not checked to be at or before End.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Range<T> : IEquatable<Range<T>> where T : struct, IComparable<T>
    {
        public T Start { get; }

        public T End { get; }

        [DebuggerStepThrough]
        public Range(T start, T end)
        {
            this.Start = start;
            this.End = end;
        }

        public override string ToString()
        {
            return "Range Start: " + this.Start + " Range End: " + this.End;
        }

        [DebuggerStepThrough]
        public static Range<T> Create(T start, T end)
        {
            return new Range<T>(start, end);
        }

        public static Range<T> GetSuperset(Range<T> range, Range<T> otherRange)
        {
            if (range == null)
            {
                return otherRange;
            }
            if (otherRange == null)
            {
                return range;
            }
            var lowerBound = range.Start.CompareTo(otherRange.Start) < 0 ? range.Start : otherRange.Start;
            // Gives the smallest range that covers both, taking the lower start and the higher
            // end; if one side is null, the other is returned unchanged.
            var upperBound = range.End.CompareTo(otherRange.End) > 0 ? range.End : otherRange.End;
            return new Range<T>(lowerBound, upperBound);
        }

        public bool Contains(T other)
        {
            // Both ends are included, so a value equal to Start or End is contained.
            return other.CompareTo(this.Start) >= 0 && other.CompareTo(this.End) <= 0;
        }

        public bool OverlapsWith(Range<T> otherRange)
        {
            // Ranges that touch at a single point count as overlapping.
            return this.Start.CompareTo(otherRange.End) <= 0 && otherRange.Start.CompareTo(this.End) <= 0;
        }

        public bool Equals(Range<T> other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return EqualityComparer<T>.Default.Equals(Start, other.Start) && EqualityComparer<T>.Default.Equals(End, other.End);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as Range<T>);
        }

        public override int GetHashCode()
        {
            return (EqualityComparer<T>.Default.GetHashCode(Start) * 397) ^ EqualityComparer<T>.Default.GetHashCode(End);
        }
    } 
}
