namespace Normevex.Core.Domain.CMS
{
    using System;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>
    /// The analysis data summary item CSV.
    /// </summary>
    public class AuditDataSummaryItemCSV
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditDataSummaryItemCSV"/> class.
        /// </summary>
        /// <param name="record">
        /// The record.
        /// </param>
        public AuditDataSummaryItemCSV(AuditDataSummaryItem record)
        {
            // Only the server and database names are turned into empty strings when null.
            // TimezoneInformation is copied as it is.
            if (record.IsNotNull())
            {
                this.ServerName = record.ServerName.IsNotNullOrEmpty() ? record.ServerName : string.Empty;
                this.DatabaseName = record.DatabaseName.IsNotNullOrEmpty() ? record.DatabaseName : string.Empty;
                this.AuditStartTime = record.AuditStartTime;
                this.AuditEndTime = record.AuditEndTime;
                this.WhenAuditedTime = record.WhenAuditedTime;
                this.TimezoneInformation = record.TimezoneInformation;
                this.TotalEventCount = record.TotalEventCount;
                // The record's consumption fields map onto the Pct-named columns of the CSV.
                this.StaticDataConsumptionPct = record.StaticDataConsumption;
                this.WaveformDataConsumptionPct = record.WaveformDataConsumption;
                this.TransientCount = record.TransientCount;
                this.EstimatedMbStatic = record.EstimatedMbStatic;
                this.EstimatedMbDynamic = record.EstimatedMbDynamic;
                this.EstimatedGbPerDay = record.EstimatedGbPerDay;
                this.EstimatedGbPerYear = record.EstimatedGbPerYear;
                this.EventCount = record.EventCount;
                this.ErrorCount = record.ErrorCount;
            }
        }

        /// <summary>
        /// Gets or sets the server name.
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Gets or sets the database name.
        /// </summary>
        public string DatabaseName { get; set; }

        /// <summary>
        /// Gets or sets the audit start time.
        /// </summary>
        public DateTime AuditStartTime { get; set; }

        /// <summary>
        /// Gets or sets the audit end time.
        /// </summary>
        public DateTime AuditEndTime { get; set; }

        /// <summary>
        /// Gets or sets the static data consumption percent.
        /// </summary>
        public float StaticDataConsumptionPct { get; set; }

        /// <summary>
        /// Gets or sets the waveform data consumption percent.
        /// </summary>
        public float WaveformDataConsumptionPct { get; set; }

        /// <summary>
        /// Gets or sets the estimated GB per day.
        /// </summary>
        public float EstimatedGbPerDay { get; set; }

        /// <summary>
        /// Gets or sets the estimated GB per year.
        /// </summary>
        public float EstimatedGbPerYear { get; set; }

        /// <summary>
        /// Gets or sets the transient count.
        /// </summary>
        public int TransientCount { get; set; }

        /// <summary>
        /// Gets or sets the event count.
        /// </summary>
        public int EventCount { get; set; }

        /// <summary>
        /// Gets or sets the when audited time.
        /// </summary>
        public DateTime WhenAuditedTime { get; set; }

        /// <summary>
        /// Gets or sets the timezone information.
        /// </summary>
        public string TimezoneInformation { get; set; }

        /// <summary>
        /// Gets or sets the total event count.
        /// </summary>
        public ulong TotalEventCount { get; set; }

        /// <summary>
        /// Gets or sets the estimated memory consumed by static data.
        /// </summary>
        public float EstimatedMbStatic { get; set; }

        /// <summary>
        /// Gets or sets the estimated memory consumed by waveform data.
        /// </summary>
        public float EstimatedMbDynamic { get; set; }

        /// <summary>
        /// Gets or sets the error count.
        /// </summary>
        public int ErrorCount { get; set; }
    }
}
