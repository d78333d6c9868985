namespace Normevex.Core.Domain.CMS
{
    using System;
    using System.IO;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>
    /// The analysis data transient item CSV.
    /// </summary>
    public class AuditDataTransientItemCSV
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditDataTransientItemCSV"/> class.
        /// </summary>
        /// <param name="record">
        /// The record.
        /// </param>
        /// <param name="index">
        /// The index.
        /// </param>
        public AuditDataTransientItemCSV(AuditDataTransientItem record, int index)
        {
            // The index is assigned only when the record is non-null, so a null record gives Index
            // 0 rather than the index passed in.
            if (record.IsNotNull())
            {
                this.Index = index;
                // A null path becomes an empty string so that CSV cells stay blank.
                this.Path = record.Path.IsNotNullOrEmpty() ? record.Path : string.Empty;
                this.TransientCount = record.TransientCount;
                this.TransientDetectionSpeedFastPercent = record.TransientDetectionSpeedFastPercent;
                this.TransientDetectionSpeedMediumLimit = record.TransientDetectionSpeedMediumLimit;
                this.TransientDetectionSpeedMediumPercent = record.TransientDetectionSpeedMediumPercent;
                this.TransientDetectionSpeedSlow = record.TransientDetectionSpeedSlow;
                this.TransientDetectionSpeedSlowLimit = record.TransientDetectionSpeedSlowLimit;
                this.TransientWindowInSeconds = record.TransientWindowInSeconds;
            }
        }

        /// <summary>
        /// Gets or sets the path index.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the transient window in seconds.
        /// </summary>
        public int TransientWindowInSeconds { get; set; }

        /// <summary>
        /// Gets or sets the transient detection speed slow limit.
        /// </summary>
        public float TransientDetectionSpeedSlowLimit { get; set; }

        /// <summary>
        /// Gets or sets the transient detection speed slow value.
        /// </summary>
        public float TransientDetectionSpeedSlow { get; set; }

        /// <summary>
        /// Gets or sets the transient detection speed medium limit.
        /// </summary>
        public float TransientDetectionSpeedMediumLimit { get; set; }

        /// <summary>
        /// Gets or sets the transient detection speed medium percent.
        /// </summary>
        public float TransientDetectionSpeedMediumPercent { get; set; }

        /// <summary>
        /// Gets or sets the transient detection speed fast percent.
        /// </summary>
        public float TransientDetectionSpeedFastPercent { get; set; }

        /// <summary>
        /// Gets or sets the transient count.
        /// </summary>
        public int TransientCount { get; set; }
    }
}
