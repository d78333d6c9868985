using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core.Model;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// The service interface for accessing the SetpointRackRecord.
    /// </summary>
    public interface ISetpointRackRecord : IService
    {
        /// <summary>
        /// The current version of this rack service. Updated every time something changes.
        /// </summary>
        string RackVersion { get; }

        /// <summary>
        /// Retrieves the events (alarm and system) as a list of Records.
        /// </summary>
        /// <returns>The events as a list of Records.</returns>
        IList<EventView> GetEvents();

        /// <summary>
        /// Retrieves the configuration as a list of Records.
        /// </summary>
        IList<Record> GetConfig();

        /// <summary>
        /// Retrieves the buffered fast trends between fromTime and toTime.
        /// </summary>
        IList<SnapshotRecord> GetBufferedData( DateTime fromTime, DateTime toTime, int maxCount );

        /// <summary>
        /// Counts the buffered fast trends from fromTime on.
        /// </summary>
        int GetBufferedDataCount( DateTime fromTime );

        /// <summary>
        /// Sets the current data records.
        /// </summary>
        void SetSnapshot( IList<Record> dataRecords );

        /// <summary>
        /// Sets the status records.
        /// </summary>
        void SetStatus( IList<Record> statusRecords );

        /// <summary>
        /// Writes the buffered records up to the given time to the data store.
        /// </summary>
        void FlushBuffer( DateTime upToTime );
    }
}
