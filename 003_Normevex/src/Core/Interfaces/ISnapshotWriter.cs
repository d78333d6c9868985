/*
 * Writes timestamped configuration records and described snapshot data, each under a database
 * name; Initialize takes a root folder.
 */
using System.Collections.Generic;
using Normevex.Core.Model;
using Setpoint.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface ISnapshotWriter
    {
        void WriteConfiguration(string databaseName, IList<Record> configRecords, System.DateTime timestamp);
        void WriteData(string databaseName, IList<SnapshotRecord> snapshot, string description);
        void Initialize(string folderRoot);
    }
}
