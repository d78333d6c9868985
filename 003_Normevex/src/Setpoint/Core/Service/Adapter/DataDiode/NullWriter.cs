/*
 * Implements ISnapshotWriter by discarding everything. Each of its three methods only writes a
 * debug log line naming the call, so configuration and snapshot data passed in are dropped and
 * Initialize prepares nothing.
 */
namespace Setpoint.Core.Service.Adapter.DataDiode
{
    using System;
    using System.Collections.Generic;
    using Normevex.Core;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Setpoint.Core.Model;
    
    /// <summary>
    /// Null pattern ISnapshotWriter
    /// </summary>
    public class NullWriter : ISnapshotWriter
    {
        public void WriteConfiguration(string databaseName, IList<Record> configRecords, DateTime timestamp)
        {
            Log.AtDebug("Call to WriteConfiguration writing to NULL");
        }

        public void WriteData(string databaseName, IList<SnapshotRecord> snapshot, string description)
        {
            Log.AtDebug("Call to WriteData writing to NULL");
        }

        public void Initialize(string folderRoot)
        {
            Log.AtDebug("Call to Initialize writing to NULL");
        }
    }
}
