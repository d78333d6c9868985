/*
 * Groups records under one sequence number and time stamp.
 */
namespace Normevex.Core.Collection
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;

    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    public class SnapshotRecord
    {
        /// <summary>
        /// Defaults are 0, DateTime.MinValue and an empty list, so records can be added to
        /// SnapshotRecords without a null check.
        /// </summary>
        public SnapshotRecord()
        {
            this.SequenceId = 0L;
            this.SnapshotTime = DateTime.MinValue;
            this.SnapshotRecords = new List<Record>();
        }

        public ulong SequenceId { get; set; }

        public DateTime SnapshotTime { get; set; }

        public IList<Record> SnapshotRecords { get; set; }
    }
}
