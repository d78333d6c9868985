namespace Normevex.Core.Domain.CMS
{
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>
    /// The analysis data performance item CSV.
    /// </summary>
    public class AuditDataPerformanceItemCSV
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditDataPerformanceItemCSV"/> class.
        /// </summary>
        /// <param name="record">
        /// The record.
        /// </param>
        public AuditDataPerformanceItemCSV(AuditDataPerformanceItem record)
        {
            if (record.IsNotNull())
            {
                // Null strings become empty strings so that CSV cells stay blank.
                this.PerformanceIndicator = record.PerformanceIndicator.IsNotNullOrEmpty() ? record.PerformanceIndicator : string.Empty;
                this.PerformanceDescription = record.PerformanceDescription.IsNotNullOrEmpty() ? record.PerformanceDescription : string.Empty;
                // A missing performance value is exported as 0, so a missing reading cannot be
                // told apart from a real zero.
                this.PerformanceValueAtAuditStart = record.PerformanceValueAtAuditStart.IsNotNull() ? record.PerformanceValueAtAuditStart.Value : 0;
                this.PerformanceValueAtAuditEnd = record.PerformanceValueAtAuditEnd.IsNotNull() ? record.PerformanceValueAtAuditEnd.Value : 0;
                this.PerformanceValueWhenAudited = record.PerformanceValueWhenAudited.IsNotNull() ? record.PerformanceValueWhenAudited.Value : 0;
            }
        }

        /// <summary>
        /// Gets or sets the performance indicator.
        /// </summary>
        public string PerformanceIndicator { get; set; }

        /// <summary>
        /// Gets or sets the performance description.
        /// </summary>
        public string PerformanceDescription { get; set; }

        /// <summary>
        /// Gets or sets the performance value at audit start.
        /// </summary>
        public float PerformanceValueAtAuditStart { get; set; }

        /// <summary>
        /// Gets or sets the performance value at audit end.
        /// </summary>
        public float PerformanceValueAtAuditEnd { get; set; }

        /// <summary>
        /// Gets or sets the performance value at when audit performed.
        /// </summary>
        public float PerformanceValueWhenAudited { get; set; }
    }
}
