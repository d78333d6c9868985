// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.Collections.Generic;
using System.Linq;

namespace SubSonic.Schema
{
    /// <summary>
    /// One page of a query result, with the paging figures of the whole result.
    /// </summary>
    public class PagedList<T> : List<T>
    {
        internal PagedList(IList<T> source, int pageIndex, int pageSize)
        {
            if (pageIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            }
            if (pageSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pageSize));
            }
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = source.Count;
            TotalPages = (TotalCount + pageSize - 1) / pageSize;
            AddRange(source.Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize));
        }

        /// <summary>Zero-based index of this page.</summary>
        public int PageIndex { get; }

        /// <summary>Largest number of items on a page.</summary>
        public int PageSize { get; }

        /// <summary>Number of items in the whole result.</summary>
        public int TotalCount { get; }

        /// <summary>Number of pages in the whole result.</summary>
        public int TotalPages { get; }
    }
}
