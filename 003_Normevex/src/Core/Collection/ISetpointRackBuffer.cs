using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using Setpoint.Core.Model;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// Indexed buffer of snapshots keyed by sequence number, which can be flushed to the data store
    /// for archival.
    /// </summary>
    public interface ISetpointRackBuffer : IService
    {
        /// <summary>
        /// Clears the indexed buffer
        /// </summary>
        void ResetBuffer();

        /// <summary>
        /// Writes all the buffered records to the data store for long term archival
        /// </summary>
        void FlushBuffer( DateTime timestamp );

        /// <summary>
        /// Gets the most current sequence id
        /// </summary>
        /// <returns>the sequence number</returns>
        ulong GetCurrentSequenceNumber();

        /// <summary>
        /// Signals the buffer that the configuration has changed.
        /// </summary>
        void SetConfiguration( IList<Record> newConfigRecords, ISetpointRackRecord rackRecordService, ISetpointRackRecordEvents rackRecordEvents );

        /// <summary>
        /// Retrieves the buffered fast trends between fromTime and toTime
        /// </summary>
        IList<SnapshotRecord> GetBufferedData( DateTime fromTime, DateTime toTime, int maxCount );

        /// <summary>
        /// Counts the amount of records in the indexed fast trend buffer between fromTime and the most current time
        /// </summary>
        /// <param name="fromTime">the starting time</param>
        /// <returns>a count of fast trends</returns>
        int GetBufferedDataCount( DateTime fromTime );

        /// <summary>
        /// Retrieves all the records that have the same sequence number
        /// </summary>
        /// <param name="sequenceId">the version of the records you wish to see</param>
        /// <returns>the records for the given version id</returns>
        SnapshotRecord GetRecords( ulong sequenceId );

        /// <summary>
        /// Adds a snapshot of the records that just changed
        /// </summary>
        /// <param name="records">the Records that just changed.</param>
        void AddSnapshot( IList<Record> records );
    }

    /// <summary>
    /// Client-side notifications that the buffer holds new data or new events.
    /// </summary>
    public interface ISetpointRackBufferEvents : IClientEvents
    {
        #region Events

        /// <summary>
        /// Carries the ids of the changed items and the timestamp of the new data.
        /// </summary>
        event Action<IList<Guid>, DateTime> HasNewDataEvent;
        /// <summary>
        /// Carries the new events as event views.
        /// </summary>
        event Action<IList<EventView>> HasNewEventsEvent;

        #endregion

        /// <summary>
        /// This function tells the client that new data is in the SetpointBuffer
        /// </summary>
        void HasNewData( IList<Guid> newDataList, DateTime timestamp );

        /// <summary>
        /// This function tells the client that new events are in the EventQueue
        /// </summary>
        void HasNewEvents( IList<EventView> newEventList );
    }
}
