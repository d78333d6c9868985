/*
 * Extends the audit summary export by recording server versions. After the base export succeeds,
 * it takes the first stored audit data summary item and adds a version entry for each PI Server
 * and each AF system. It then writes that item back to the audit store. A failed AF connection is
 * logged and does not stop the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using OSIsoft.AF;
using OSIsoft.AF.PI;
using PISystem = OSIsoft.AF.PISystem;

namespace Normevex.Client.CMS.DataExporters
{
    public class AFAuditSummaryExporter : AuditSummaryExporter
  {
    public AFAuditSummaryExporter(IProvider provider, IStore auditStore)
      : base(provider, auditStore)
    {
    }

    protected override bool ExportInner(
      IList<CacheId> idRangeList, 
      IList<CacheId> idSingleList, 
      IList<DateTime> timeList, 
      IList<Normevex.CoreDisplay.Services.ITimeService> timeSourceList, 
      Action<int, int> progress, 
      System.Threading.CancellationTokenSource cancellationToken)
    {
      // Returns false without touching the summary when the base export fails, so versions are
      // only recorded after a successful base run.
      if (!base.ExportInner(idRangeList, idSingleList, timeList, timeSourceList, progress, cancellationToken))
        return false;
      
      AuditDataSummaryItem dataSummaryItem = ((IStoreQuery) AuditStore).All<AuditDataSummaryItem>(new AuditDataSummaryItem()).FirstOrDefault();
      
      // If no summary item is stored, nothing is collected and the method still returns true.
      if (dataSummaryItem != null)
      {
        IList<AuditVersionItem> auditVersionItemList = new List<AuditVersionItem>();
        PIServers piServers = PIServers.GetPIServers((PISystem) null);
        foreach (PIServer piServer in piServers)
          auditVersionItemList.Add(new AuditVersionItem()
          {
            Name = "Pi Server: " + piServer.Name, 
            Version = piServer.ServerVersion
          });
        
        PISystems piSystems = new PISystems();
        foreach (PISystem piSystem in piSystems)
        {
          try
          {
            piSystem.Connect();
          }
          catch (Exception ex)
          {
            // The failure is only logged, and the entry below is still added for this system.
            CoreExtensions.Log(ex, "Failed to connect to Pi System for audit: " + piSystem.Name, "", "C:\\BuildAgent\\work\\b416aa3813d33424\\Yosemite\\Client.CMS\\DataExporters\\AFAuditSummaryExporter.cs", nameof (ExportInner), 61);
          }
          
          auditVersionItemList.Add(new AuditVersionItem()
          {
            Name = "AF Server: " + piSystem.Name, 
            Version = piSystem.ServerVersion
          });
        }
        
        // The collected entries are appended to the item's existing Versions before the item is
        // saved.
        CoreExtensions.Append<AuditVersionItem>(dataSummaryItem.Versions, (IEnumerable<AuditVersionItem>) auditVersionItemList);
        AuditStore.Update(dataSummaryItem);
      }
      
      return true;
    }
  }
}
