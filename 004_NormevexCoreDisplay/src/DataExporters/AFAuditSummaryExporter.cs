/*
 * Adds server versions to the audit summary after the base export succeeds. It takes the first
 * stored summary item, adds one version entry for each PI Server and each AF system, and writes
 * the item back to the audit store. A failed base export returns false and skips this step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using OSIsoft.AF.PI;

namespace Normevex.CoreDisplay.DataExporters
{
	public class AFAuditSummaryExporter : AuditSummaryExporter
	{
		public AFAuditSummaryExporter(IProvider provider, IStore auditStore)
			: base(provider, auditStore)
		{}

		protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken)
		{
			bool success = base.ExportInner(idRangeList, idSingleList, timeList, timeSourceList, progress, cancellationToken);
			if (!success)
			{
				return false;
			}

			// If the store holds no summary item, no versions are recorded and the method still
			// returns true.
			AuditDataSummaryItem audit = AuditStore.All(new AuditDataSummaryItem()).FirstOrDefault();
			if(audit.IsNotNull())
			{
				var versions = new List<AuditVersionItem>();
				
				PIServers servers = PIServers.GetPIServers();
				foreach (var pi in servers)
				{
					versions.Add(new AuditVersionItem{Name = "Pi Server: "+pi.Name, Version = pi.ServerVersion});
				}

				var afServers = new OSIsoft.AF.PISystems();
				foreach (var af in afServers)
				{
					try
					{
						af.Connect();
					}
					catch (Exception e)
					{
						e.Log("Failed to connect to Pi System for audit: "+af.Name);
					}							
					// The entry is added even when Connect throws, using whatever version the
					// unconnected system reports.
					versions.Add(new AuditVersionItem { Name = "AF Server: " + af.Name, Version = af.ServerVersion });
				}
				
				audit.Versions.Append(versions);
				AuditStore.Update(audit);
			}

			return true;
		}

	}
}
