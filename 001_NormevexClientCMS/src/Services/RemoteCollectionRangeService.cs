/*
 * Builds each rack's valid data ranges from a remote connector's data proxy instead of from files.
 * It also keeps the end of the last cached range in step with the latest remote interval.
 * GetRegions supplies the intervals, and CheckValidRange re-reads them and replaces the last
 * cached range under the base class lock.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using static Normevex.Core.Extensions.EnumerableExtensions;

#nullable enable

namespace Normevex.Client.CMS.Services
{
    public class RemoteCollectionRangeService : FileCollectionRangeService
    {
        private readonly IRemoteConnector remoteConnector;

        public RemoteCollectionRangeService(IProvider rackProvider, IProviderEvents rackProviderEvents, IDataRetrievalEvents dataRetrievalEvents, IRemoteConnector remoteConnector) : base(rackProvider, rackProviderEvents, dataRetrievalEvents, null)
        {
            this.remoteConnector = remoteConnector ?? throw new ArgumentNullException(nameof(remoteConnector), "Did not provide remote connector");
        }

        [SuppressMessage("Design", "CC0021:Use nameof", Justification = "Used readonly for remote string")]
        protected override IList<Range<DateTime>> GetRegions(Guid<IAsset> rackId)
        {
            IList<Range<DateTime>> dataRegions = new List<Range<DateTime>>();

            // Intervals are fetched only when a proxy exists and its database name is non-empty
            // and has no file extension; otherwise an empty list is returned.
            if (remoteConnector?.DataProxy is not null && remoteConnector.DataProxy.DatabaseName.IsNotNullOrEmpty() && !Path.HasExtension(remoteConnector.DataProxy.DatabaseName))
            {
                // Passes the proxy's file intervals for this rack through GetValidRegions.
                dataRegions.Append(GetValidRegions(remoteConnector.DataProxy.GetFileIntervals(rackId)));
            }

            return dataRegions;
        }

        public override void CheckValidRange(in Guid<IAsset> rackId)
        {

            try
            {
                if (ValidRackDataRanges.TryGetValue(rackId, out IList<Range<DateTime>>? range) && range.Count > 0)
                {
                    var start = range[range.Count - 1].Start;
                    var end = range[range.Count - 1].End;


                    // A last range ending at DateTime.MaxValue (in UTC) is treated as open-ended
                    // and left unchanged.
                    if (end != DateTime.MaxValue.ToUniversalTime())
                    {
                        // Last() throws when GetRegions returns no intervals; that case falls to
                        // the catch below.
                        DateTime latestEndDate = this.GetRegions(rackId).Last().End;
                        DateTime newEnd = latestEndDate.ToUniversalTime();

                        // For example, a cached last range from S to 10:00 with a remote latest
                        // end of 10:30 becomes S to 10:30; the start is always kept.
                        if (end != newEnd)
                        {
                            var remoteRange = Range<DateTime>.Create(start, newEnd);
                            // The lock is shared with the base class and guards the
                            // remove-then-add on the rack's list.
                            lock (_lock)
                            {
                                ValidRackDataRanges[rackId].RemoveAt(ValidRackDataRanges[rackId].Count - 1);
                                ValidRackDataRanges[rackId].Add(remoteRange);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure only logs at info level, and the cached ranges stay as they were.
                Log.AtInfo("Check rack range failed");
            }

        }
    }
}
