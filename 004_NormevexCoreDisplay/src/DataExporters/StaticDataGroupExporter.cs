/*
 * Runs the static data export for rack status. It reuses the inherited export loop with single
 * grouping turned on, so the buffer service receives true for every record. The export IDs are the
 * RackStatus value of every rack, found by looking up all rack elements from the empty asset
 * rather than from the supplied roots. Those IDs are produced only for StaticDataGroup range
 * requests. Any other type, and any non-range request, gets an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.Core.Client;
using System.Threading;
using Normevex.Core.Client.Helpers;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataExporters
{
    public class StaticDataGroupExporter : StaticDataExporter
    {
        public StaticDataGroupExporter(IProvider provider, IProviderEvents providerEvents, IEnumerable<IBufferedDataRetrieval> dataSources, IBufferService bufferService, IBufferedDataWriter bufferWriter)
            : base(provider, providerEvents, dataSources, bufferService, bufferWriter) { }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            // The only difference from the base export is the grouping flag, which is true here.
            return this.ExportStaticDataInner(idRangeList, idSingleList, timeList, timeSourceList, progress, cancellationToken, true);
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();

            if (exportType != ExportType.StaticDataGroup)
            {
                return result;
            }

            // The rack lookup starts at the empty asset ID, so rootList is never read by this
            // method.
            var rackIds = new List<Guid<IAsset>>();

            //Get the GUIDs of all the rack elements
            rackIds.Append(Provider.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Rack));
            rackIds = rackIds.Distinct().ToList();

            // Only range requests get IDs, each asking for many RackStatus values. The
            // single-value list stays empty.
            if (isRange)
            {
                rackIds.Each(rack => result.Add(GetCacheId(rack, Guid.Empty, "RackStatus", DataReference.HasManyValues)));
            }

            return result;
        }
    }
}
