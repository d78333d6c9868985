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
    /// The analysis data waveform item CSV.
    /// </summary>
    public class AuditDataWaveformItemCSV
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditDataWaveformItemCSV"/> class.
        /// </summary>
        /// <param name="record">
        /// The record.
        /// </param>
        /// <param name="index">
        /// The index.
        /// </param>
        public AuditDataWaveformItemCSV(AuditDataWaveformItem record, int index)
        {
            // As with transients, a null record gives Index 0 instead of the index passed in.
            if (record.IsNotNull())
            {
                this.Index = index;
                this.Path = record.Path.IsNotNullOrEmpty() ? record.Path : string.Empty;
                this.IsGood = record.IsGood;
                this.WaveformPercentChangeThreshold = record.WaveformPercentChangeThreshold;
                this.RecommendedWaveformPercentChangeThreshold = record.RecommendedWaveformPercentChangeThreshold;
                this.ConfiguredWaveformPerHour = record.ConfiguredWaveformPerHour;
                this.TargetWaveformPerHour = record.TargetWaveformPerHour;
                this.CalculatedWaveformPerHour = record.CalculatedWaveformPerHour;
                this.TargetIndex = record.TargetIndex;
                this.EventsPerSecond = record.EventsPerSecond;
                this.EventCount = record.EventCount;
                this.ConsumedSizeMb = record.ConsumedSizeMb;
                // TagName is copied as it is, unlike Path, so it may be null in the CSV.
                this.TagName = record.TagName;
            }
        }

        /// <summary>
        /// Gets or sets the index.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the events per second.
        /// </summary>
        public float EventsPerSecond { get; set; }

        /// <summary>
        /// Gets or sets the event count.
        /// </summary>
        public int EventCount { get; set; }

        /// <summary>
        /// Gets or sets the consumed size in Mb of the point on the PI server.
        /// </summary>
        public float ConsumedSizeMb { get; set; }

        /// <summary>
        /// Gets or sets the waveform percent change threshold.
        /// </summary>
        public float WaveformPercentChangeThreshold { get; set; }

        /// <summary>
        /// Gets or sets the recommended percent change threshold.
        /// </summary>
        public float RecommendedWaveformPercentChangeThreshold { get; set; }

        /// <summary>
        /// Gets or sets the configured waveform per hour.
        /// </summary>
        public float ConfiguredWaveformPerHour { get; set; }

        /// <summary>
        /// Gets or sets the target waveform per hour.
        /// </summary>
        public float TargetWaveformPerHour { get; set; }

        /// <summary>
        /// Gets or sets the calculated waveform per hour.
        /// </summary>
        public float CalculatedWaveformPerHour { get; set; }

        /// <summary>
        /// Gets or sets the path index of the corresponding static data.
        /// </summary>
        public int TargetIndex { get; set; }

        /// <summary>
        /// Gets or sets the full PI tag name.
        /// </summary>
        public string TagName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is valid data.
        /// </summary>
        public bool IsGood { get; set; }
    }
}
