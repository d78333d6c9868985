namespace Setpoint.Core.Model
{
    using System;
    using System.Collections.Generic;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Domain.Service;
    using Normevex.Core.Extensions;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>The snapshot record.</summary>
    [ProtoContract]
    public class SnapshotRecord : Record
    {
        /// <summary>Initializes a new instance of the <see cref="SnapshotRecord"/> class.</summary>
        public SnapshotRecord()
        {
            // Zero means unset. Buffered snapshots are expected to carry ids from 1 upward.
            this.SequenceId = 0;
            this.SnapshotTime = DateTime.MinValue;

            // Never null after construction, so callers can count the records without a null
            // check.
            this.SnapshotRecords = new List<Record>();
        }

        /// <summary>Gets or sets the unique snapshot sequence ID.</summary>
        [ProtoMember(1)]
        public ulong SequenceId { get; set; }
        /// <summary>Gets or sets the snapshot DateTime UTC timestamp.</summary>
        [ProtoMember(2)]
        public DateTime SnapshotTime { get; set; }

        /// <summary>Gets or sets the snapshot records.</summary>
        [ProtoMember(3)]
        public IList<Record> SnapshotRecords { get; set; }
    }
}
