/*
 * Exports rack status data through the static export sequence inherited from StaticDataExporter,
 * but buffers every record with a group index. Its ids cover all rack templates in the system,
 * whatever roots are passed in, and only for RackData exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.DataExporters
{
    public class StaticDataGroupExporter : StaticDataExporter
    {
        public StaticDataGroupExporter(IProvider provider, IProviderEvents providerEvents, IEnumerable<IBufferedDataRetrieval> dataSources, IBufferService bufferService, IBufferedDataWriter bufferWriter)
            : base(provider, providerEvents, dataSources, bufferService, bufferWriter)
        { }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken)
        {
            // Passing true makes each buffered record build a group index.
            return ExportStaticDataInner(idRangeList, idSingleList, timeList, timeSourceList, progress, cancellationToken, true);
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            var result = new List<CacheId>();

            if (exportType != ExportType.RackData)
            {
                return result;
            }

            // Get all Rack templates in the system
            var racks = Provider.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Rack);
            racks = racks.Distinct().ToList();

            // Only range ids are produced; the single list stays empty, so no values are read
            // before or after the window.
            if (isRange)
            {
                // Add cache ids of rack templates
                racks.Each(rack => result.Add(GetCacheId(rack, Guid.Empty, "RackStatus", DataReference.HasManyValues)));
            }

            return result;
        }
    }
}
