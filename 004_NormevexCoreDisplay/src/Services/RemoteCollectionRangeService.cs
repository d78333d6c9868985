/*
 * Builds a rack's date-time regions from file intervals that a remote connector's data proxy
 * reports, filtering them through the inherited GetValidRegions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    public class RemoteCollectionRangeService : FileCollectionRangeService
    {
        protected IRemoteConnector remoteConnector;
        public RemoteCollectionRangeService(IProvider rackProvider, IProviderEvents rackProviderEvents, IDataRetrievalEvents dataRetrievalEvents, IRemoteConnector remoteConnector)
            : base(rackProvider, rackProviderEvents, dataRetrievalEvents, null)
        {
            // A missing connector fails here with a NullReferenceException, so GetRegions never
            // has to check it.
            PreconditionExtensions.Throws<NullReferenceException>(PreconditionExtensions.IsNull(remoteConnector), "Did not provide remote connector");
            this.remoteConnector = remoteConnector;
        }

        protected override IList<Range<DateTime>> GetRegions(Guid rackId)
        {
            IList<Range<DateTime>> regions = new List<Range<DateTime>>();
            // Regions are fetched only when a proxy exists and its DatabaseName is non-empty and
            // has no file extension; otherwise the list stays empty.
            if (this.remoteConnector.DataProxy.IsNotNull() && this.remoteConnector.DataProxy.DatabaseName.IsNotNullOrEmpty() && !Path.HasExtension(remoteConnector.DataProxy.DatabaseName))
            {
                regions.Append<Range<DateTime>>(GetValidRegions(remoteConnector.DataProxy.GetFileIntervals(rackId)));
            }
            return regions;
        }
    }
}
