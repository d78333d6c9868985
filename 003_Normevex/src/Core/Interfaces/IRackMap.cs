/*
 * Rack data map keyed by Guid. After Initialize, it answers HasId and HasData, stores time series
 * with a compression flag, and returns heartbeats, events by type and attributes by string key.
 * ResetCompression and GetCompressionSettings both map configuration records to an
 * IExceptionDeviation per Guid.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IRackMap
    {
        void Initialize();
        bool HasId( Guid id );
        bool HasData( Guid id );
        void WriteData( IList<TimeSeriesData> dataList, bool isDataCompressed );

        TimeSeriesData GetHeartbeat( Guid id );
        TimeSeriesData GetEvent( Guid id, int eventType );
        object GetAttribute( Guid id, string attributeKey );
        IDictionary<Guid, IExceptionDeviation> ResetCompression( IList<Record> configRecords );
        IDictionary<Guid, IExceptionDeviation> GetCompressionSettings( IList<Record> configRecords );
    }
}
