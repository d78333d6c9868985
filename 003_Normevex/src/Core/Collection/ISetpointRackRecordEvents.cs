/*
 * A callback contract that pairs each notification method with a same-named event: a new
 * configuration, or lists of added, updated or deleted records. Unlike the stream-based rack
 * callbacks, these callbacks pass records as in-memory lists.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Collection
{
    public interface ISetpointRackRecordEvents : IClientEvents
    {
        #region Events

        event Action NewConfigurationEvent;
        event Action<IList<Record>> AddedRecordsEvent;
        event Action<IList<Record>> UpdatedRecordsEvent;
        event Action<IList<Record>> DeletedRecordsEvent;

        #endregion

        void NewConfiguration();
        void AddedRecords( IList<Record> records );
        void UpdatedRecords( IList<Record> records );
        void DeletedRecords( IList<Record> records );
    }
}
