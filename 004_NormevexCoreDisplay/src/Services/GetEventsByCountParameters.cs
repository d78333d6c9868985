using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Setters are internal, so only this assembly can fill in a query.
    /// </summary>
    public record GetEventsByCountParameters
    {
        /// <summary>
        /// Database Name
        /// </summary>
        internal string DatabaseName { get; set; }
        /// <summary>
        /// Element Template
        /// </summary>
        internal string TemplateName { get; set; }
        /// <summary>
        /// Category
        /// </summary>
        internal string CategoryName { get; set; }
        /// <summary>
        /// Element Attribute
        /// </summary>
        internal string Attribute { get; set; }
        /// <summary>
        /// Record equality compares this list by reference, so two instances holding equal values
        /// in different lists are not equal.
        /// </summary>
        internal IList<string> AttributeValues { get; set; }
        /// <summary>
        /// OSIsoft AF Ascending or Descending
        /// </summary>
        internal OSIsoft.AF.AFSortOrder SortOrder { get; set; }
        /// <summary>
        /// Search Start Time
        /// </summary>
        internal DateTime StartTime { get; set; }
        /// <summary>
        /// Search End Time
        /// </summary>
        internal DateTime EndTime { get; set; }
        /// <summary>
        /// Maximum Items to Return
        /// </summary>
        internal int Count { get; set; }

        /// <summary>
        /// Print events by count parameters
        /// </summary>
        public override string ToString()
        {
            // Attribute and AttributeValues are left out of this text; null values print as empty,
            // and the times use the current culture's format.
            return string.Format("query {0}, {1}, {2}, {3}, {4}, {5}, {6}",
                this.DatabaseName,
                this.TemplateName,
                this.CategoryName,
                this.SortOrder,
                this.StartTime,
                this.EndTime,
                this.Count);
        }
    }

}
