/*
 * Audit queries over a time range. GetAuditInformation returns its items directly.
 * GetRecordedValues and GetPerformance fill a list the caller supplies and return a bool. The
 * first three report progress through an Action taking two ints. FindTarget derives a TargetInfo
 * from data values, a target count per hour, a default setting and a search direction.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
	public interface IAuditService
	{
		IList<AuditDataItem> GetAuditInformation( string piServerName, IList<CacheId> idList, DateTime startTime, DateTime endTime, Action< int, int > setProgress );
        bool GetRecordedValues ( IList<Tuple<Guid, string, string>> tagList, DateTime startTime, DateTime endTime, IList<AuditDataRecordedItem> recordedValues, Action<int, int> progress );
        bool GetPerformance( string serverName, DateTime startTime, DateTime endTime, IList<AuditDataPerformanceItem> performanceList, Action< int, int > progress );

        TargetInfo FindTarget ( IList<Domain.DataRecords.Data> values, double targetCountPerHour, double defaultSetting , bool searchUp);
    }
}
