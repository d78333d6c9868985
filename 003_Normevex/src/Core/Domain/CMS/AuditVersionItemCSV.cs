namespace Normevex.Core.Domain.CMS
{
    using System;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>
    /// The analysis version item CSV.
    /// </summary>
    public class AuditVersionItemCSV
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditVersionItemCSV"/> class.
        /// </summary>
        /// <param name="record">
        /// The record.
        /// </param>
        public AuditVersionItemCSV(AuditVersionItem record)
        {
            // Name and Version are copied as they are, so null strings can pass through to the
            // CSV.
            if (record.IsNotNull())
            {
                this.Name = record.Name;
                this.Version = record.Version;
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        public string Version { get; set; }
    }
}
