/*
 * Contract for a manager that builds a rack's elements in an AF database from device configuration
 * and config records. It also tracks data-collection jobs and holds PI tag maps per rack. Data for
 * a rack is written through writers registered with AddPiDataWriter. Most calls are keyed by a
 * rack Guid, and many take an inner Guid that picks an item under that rack.
 */
using System;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public interface IAFManager
    {
        /// <summary>
        /// Returns a pair whose first item is a Guid typed to IAsset. isSpectralBandEnabled
        /// defaults to false, so callers that omit it configure without spectral bands.
        /// </summary>
        Tuple<Guid<IAsset>, string> Configure(string serverName, string databaseName,
            RackCollectionConfiguration deviceConfig,
            IList<Record> configRecordsIn,
            string piServerName,
            string rootPath,
            string instrumentRootPath,
            string rackVersion, string rackAlias,
            bool isSpectralBandEnabled = false
            );
        
        bool IsInitialized(string serverName, string databaseName, string path, RackCollectionConfiguration deviceConfig);
        void SetJobStatus(bool isJobAware, string rackRootName);
        /// <summary>
        /// forceStop defaults to false, so callers that omit it pass no forced stop.
        /// </summary>
        void UpdateJob(bool isCollecting, string rackRootPath, bool forceStop = false);
        void ProcessJobs(bool canStart);
        void ResetVerifications();
        bool HasId(Guid rackId, Guid id);
        bool HasData(Guid rackId, Guid id);
        TimeSeriesData GetHeartbeat(Guid rackId, Guid id);
        /// <summary>
        /// Two-level map for one rack: an item Guid to the PIPoint for each SetpointTagType.
        /// </summary>
        IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> GetTagMap(Guid rackId);

        /// <summary>
        /// Each map in the writer's setup is keyed by Guid, in the same shape GetTagMap returns for
        /// piTagMap.
        /// </summary>
        void AddPiDataWriter(Guid rackId, PIServer piServer,
            IDictionary<Guid, IList<AFAttribute>> attributeMap, IDictionary<Guid, AFElement> afElementMap,
            IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap,
            IDictionary<Guid, string> relayMap, bool canReplaceValues);
        double WriteData(Guid rackId, IList<TimeSeriesData> data, bool isCompressed, bool toBeReplaced, string owner);

        bool CanReplaceValues(Guid rackId);

        void SetInError();
        AFElement GetInstrumentRoot();
        AFElement CreateService(AFElement parent);
    }
}
