namespace Normevex.Core.Domain.CMS
{
    using System;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>
    /// The analysis data item CSV.
    /// </summary>
    public class AuditDataItemCSV
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditDataItemCSV"/> class.
        /// </summary>
        /// <param name="record">
        /// The record.
        /// </param>
        public AuditDataItemCSV(AuditDataItem record)
        {
            // A null record leaves every string null and every number zero, rather than throwing.
            if (record.IsNotNull())
            {
                this.IsGood = record.IsGood;
                // Null text fields are turned into empty strings so that CSV cells are blank
                // rather than null. The numeric and flag fields are copied as they are.
                this.TagName = record.TagName.IsNotNullOrEmpty() ? record.TagName : string.Empty;
                this.EventCount = record.EventCount;
                this.ItemId = record.ItemId;
                this.RecNo = record.RecNo;
                this.Span = record.Span;
                this.Minimum = record.Minimum;
                this.Maximum = record.Maximum;
                this.Zero = record.Zero;
                this.ExceptionDeviationSetting = record.ExceptionDeviationSetting;
                this.ExceptionDeviationMinSeconds = record.ExceptionDeviationMinSeconds;
                this.ExceptionDeviationMaxSeconds = record.ExceptionDeviationMaxSeconds;
                this.CompressionSetting = record.CompressionSetting;
                this.CompressionMaxSeconds = record.CompressionMaxSeconds;
                this.Uom = record.Uom.IsNotNullOrEmpty() ? record.Uom : string.Empty;
                this.PointType = record.PointType.IsNotNullOrEmpty() ? record.PointType : string.Empty;
                this.Description = record.Description.IsNotNullOrEmpty() ? record.Description : string.Empty;
                this.IsStep = record.IsStep;
                this.IsCompressing = record.IsCompressing;
                this.IsArchiving = record.IsArchiving;
                this.IsStaticData = record.IsStaticData;
                this.EventsPerSecond = record.EventsPerSecond;
                this.ConsumedSizeMb = record.ConsumedSizeMb;
                this.PiServer = record.PiServer.IsNotNullOrEmpty() ? record.PiServer : string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets the tag name.
        /// </summary>
        public string TagName { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the events per second.
        /// </summary>
        public float EventsPerSecond { get; set; }

        /// <summary>
        /// Gets or sets the consumed size of the tag on the PI Server.
        /// </summary>
        public float ConsumedSizeMb { get; set; }

        /// <summary>
        /// Gets or sets the span.
        /// </summary>
        public double Span { get; set; }

        /// <summary>
        /// Gets or sets the minimum.
        /// </summary>
        public double Minimum { get; set; }

        /// <summary>
        /// Gets or sets the maximum.
        /// </summary>
        public double Maximum { get; set; }

        /// <summary>
        /// Gets or sets the zero.
        /// </summary>
        public double Zero { get; set; }

        /// <summary>
        /// Gets or sets the exception deviation.
        /// </summary>
        public double ExceptionDeviationSetting { get; set; }

        /// <summary>
        /// Gets or sets the exception deviation minimum in seconds.
        /// </summary>
        public double ExceptionDeviationMinSeconds { get; set; }

        /// <summary>
        /// Gets or sets the exception deviation maximum in seconds.
        /// </summary>
        public double ExceptionDeviationMaxSeconds { get; set; }

        /// <summary>
        /// Gets or sets the compression setting.
        /// </summary>
        public double CompressionSetting { get; set; }

        /// <summary>
        /// Gets or sets the compression maximum in seconds.
        /// </summary>
        public double CompressionMaxSeconds { get; set; }

        /// <summary>
        /// Gets or sets the unit of measurement.
        /// </summary>
        public string Uom { get; set; }

        /// <summary>
        /// Gets or sets the point type.
        /// </summary>
        public string PointType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is step value.
        /// </summary>
        public bool IsStep { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is compression on.
        /// </summary>
        public bool IsCompressing { get; set; }

        /// <summary>
        /// Gets or sets the event count.
        /// </summary>
        public double EventCount { get; set; }

        /// <summary>
        /// Gets or sets the item id.
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// Gets or sets the rec no.
        /// </summary>
        public int RecNo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is archiving on.
        /// </summary>
        public bool IsArchiving { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is static data channel.
        /// </summary>
        public bool IsStaticData { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is valid data.
        /// </summary>
        public bool IsGood { get; set; }

        /// <summary>
        /// Gets or sets the Pi Access Node name.
        /// </summary>
        public string PiServer { get; set; }
    }
}
