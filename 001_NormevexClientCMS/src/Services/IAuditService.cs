/*
 * Declares audit queries over a time range: audit records for cached ids, recorded tag values and
 * server performance, each reporting progress through an Action<int, int> callback. Two methods
 * fill caller-supplied lists and return a bool, rather than returning a new list.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.Services
{
    public interface IAuditService
    {
        IList<AuditDataItem> GetAuditInformation(string piServerName, IList<CacheId> idList, DateTime startTime, DateTime endTime, Action<int, int> setProgress);
        bool GetRecordedValues( IList<Tuple<Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset>, string, string>> tagList, DateTime startTime, DateTime endTime, IList<AuditDataRecordedItem> recordedValues, Action<int, int> progress);
        bool GetPerformance(string serverName, DateTime startTime, DateTime endTime, IList<AuditDataPerformanceItem> performanceList, Action<int, int> progress);
       
        TargetInfo FindTarget(IList<Data> values, double targetCountPerHour, double defaultSetting, bool searchUp);
    } 
}
