namespace Normevex.Core.Domain.CMS
{
    using System;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>
    /// The analysis data value item CSV.
    /// </summary>
    public class AuditDataValueItemCSV
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditDataValueItemCSV"/> class.
        /// </summary>
        /// <param name="index">
        /// The index.
        /// </param>
        /// <param name="data">
        /// The data.
        /// </param>
        public AuditDataValueItemCSV(int index, Data data)
        {
            // The index is set before the null check, so a null data row still keeps its position,
            // with a default timestamp and zero value and status.
            this.Index = index;
            if (data.IsNotNull())
            {
                this.Timestamp = data.TimeStamp;
                this.Value = data.Value;
                this.Status = data.Status;
            }
        }

        /// <summary>
        /// Gets or sets the transient index.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public float Value { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public uint Status { get; set; }
    }
}
