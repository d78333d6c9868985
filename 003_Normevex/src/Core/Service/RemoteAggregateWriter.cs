/*
 * Routes configuration and reference data to a set of registered per-rack reader/writer pairs,
 * keyed by Guid. WriteConfiguration cuts the full configuration into one subtree per rack by
 * matching the rack name taken from each pair's reader against a Location name, then hands that
 * subtree to the pair's writer. WriteData handles only Reference data. It keeps, for each pair,
 * the records whose asset ids occur in that reader's own configuration, and asks the writer to
 * clear its data when none match. AddOrUpdateItem and RemoveItem change the set of pairs under a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using BKVibro.Network.Clients.Mqtt;
using BKVibro.Network.MqttApi;
using log4net;
using Newtonsoft.Json;

namespace Normevex.Core.Service
{
    public class RemoteAggregateWriter : IBufferedDataWriter, IRemoteAggregator, IBufferedDataRemover
    {
        /// <summary>
        /// Taken by AddOrUpdateItem and RemoveItem around every change to Writers.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by the itemId passed to AddOrUpdateItem; each value is one rack's reader and
        /// writer.
        /// </summary>
        public IDictionary<Guid, ReaderWriterPair> Writers { get; } = new Dictionary<Guid, ReaderWriterPair>();

        public string DatabaseName { get; } = "Remote Aggregator";

        public string Error { get; private set; }

        public string GetCurrentFileName(CrashFileTypes fileType, string description)
        {
            throw new NotImplementedException();
        }

        public long GetFileSize(CrashFileTypes fileType)
        {
            throw new NotImplementedException();
        }

        public void WriteInformation(System.IO.Stream infoStream, string infoName)
        {
            throw new NotImplementedException();
        }

        public bool SaveFile(string fileName)
        {
            throw new NotImplementedException();
        }

        public void Delete(string fileName)
        {
            throw new NotImplementedException();
        }

        public bool DeleteOldestData(Func<bool> needDeleteMore)
        {
            throw new NotImplementedException();
        }

        public void Initialize(string databaseName)
        {
        }

        public void CloseWriter()
        {
        }

        /// <summary>
        /// Only pairs with both a reader and a writer are written. The returned string is the
        /// result from the last such pair, or empty when there is none.
        /// </summary>
        public string WriteConfiguration(IList<Record> configRecords, DateTime timestamp, bool fromCms)
        {
            var retVal = string.Empty;
            var xcRoot = configRecords.OfType<Location>().FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Root);

            foreach (var writer in Writers.Values)
            {
                if (writer.Writer.IsNotNull() && writer.Reader.IsNotNull())
                {
                    // The rack name is the reader's RackName with directory and extension removed.
                    // It is matched against Location.Name, so a rack named "Rack1.db" is
                    // found under the name "Rack1".
                    var rackName = Path.GetFileNameWithoutExtension(writer.Reader.RackName);
                    // An empty subset is still passed on when no Location carries the rack name.
                    var subset = GetConfigRecords(configRecords, xcRoot, rackName);
                    retVal = writer.Writer.WriteConfiguration(subset, timestamp, fromCms);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Uses the first Location whose Name equals rackName. When none matches, an empty list is
        /// returned.
        /// </summary>
        private IList<Record> GetConfigRecords(IList<Record> configRecords, Location xcRoot, string rackName)
        {
            IList<Record> retVal = new List<Record>();
            var mcParent = configRecords.OfType<Location>().FirstOrDefault(loc => loc.Name == rackName);
            if (mcParent.IsNotNull())
            {
                // Re-roots the rack's Location in place so its subtree stands alone. Its Path must
                // be set before GetMyHierarchy runs, because children take their Path from this
                // node's NameAndPath.
                mcParent.AssetType = NormevexAFElementType.Root;
                mcParent.Path = "\\";
                var hierarchy = GetMyHierarchy(configRecords, mcParent);
                var associatedRecords = GetMyAssociatedRecords(configRecords, hierarchy);
                retVal.Append(hierarchy).Append(associatedRecords);
            }
            return retVal;
        }

        /// <summary>
        /// Records of any type other than AssetAttribute, Bearing or RecipCylinder are never kept.
        /// For example, an AssetAttribute whose ParentId equals the AssetId of any Location in the
        /// hierarchy is included.
        /// </summary>
        private IList<Record> GetMyAssociatedRecords(IList<Record> configRecords, IList<Location> hierarchy)
        {
            return configRecords.Where(rec =>
            {
                var assetAttribute = rec as AssetAttribute;
                if (assetAttribute != null)
                {
                    // Attributes are matched by their parent asset. Bearings and cylinders are matched by
                    // their own Id, because they share the id of the Location they belong to.
                    if (hierarchy.Any(loc => loc.AssetId == assetAttribute.ParentId))
                        return true;
                }
                var bearing = rec as Bearing;
                if (bearing != null)
                {
                    if (hierarchy.Any(loc => loc.AssetId == bearing.Id))
                        return true;
                }
                var cylinder = rec as RecipCylinder;
                if (cylinder != null)
                {
                    if (hierarchy.Any(loc => loc.AssetId == cylinder.Id))
                        return true;
                }

                return false;
            }).ToList();
        }

        /// <summary>
        /// Works depth first. The parent goes first, then each child's Path is set from the
        /// parent's NameAndPath before that child is visited, so paths build from the root down.
        /// </summary>
        private IList<Location> GetMyHierarchy(IList<Record> configRecords, Location parent)
        {
            IList<Location> retVal = new List<Location>();
            IList<Location> children = configRecords.OfType<Location>().Where(loc => loc.ParentId == parent.AssetId).ToList();
            retVal.Add(parent);
            // A Diagram location is included itself, but its children are not walked.
            if (parent.AssetType != NormevexAFElementType.Diagram)
            {
                foreach (var child in children)
                {
                    child.Path = parent.NameAndPath;
                    retVal.Append(GetMyHierarchy(configRecords, child));
                }
            }
            return retVal;
        }

        /// <summary>
        /// Any fileType other than Reference writes nothing and returns an empty string. The
        /// database name passed to each writer comes from its reader, not from the databaseName
        /// argument.
        /// </summary>
        public string WriteData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, DateTime startTime, DateTime endTime, string description)
        {
            var retVal = string.Empty;
            if (fileType == CrashFileTypes.Reference)
            {
                foreach (var writer in Writers)
                {
                    if (writer.Value.Reader.IsNotNull() && writer.Value.Writer.IsNotNull())
                    {
                        // Each pair is filtered against its own reader's configuration, not
                        // against the configuration passed to WriteConfiguration.
                        var configRecords = writer.Value.Reader.GetConfiguration();
                        var locationRecords = configRecords.OfType<Location>().ToList();
                        IList<Record> subset = dataRecords.Where(dr => IsMyRecord(dr, locationRecords)).ToList();
                        if (subset.Any())
                        {
                            retVal = writer.Value.Writer.WriteData(writer.Value.Reader.DatabaseName, fileType, subset, startTime, endTime, description);
                        }
                        else
                        {
                            (writer.Value.Writer as IBufferedDataRemover)?.ClearData(fileType);
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// ReferenceData matches on AssetId, and CmsEventRecordView matches on its EventSourceId
        /// attribute. Any other record type returns false.
        /// </summary>
        private bool IsMyRecord(Record dataRecord, IList<Location> locationRecords)
        {
            var retVal = false;
            var referenceData = dataRecord as ReferenceData;
            if (referenceData != null)
            {
                retVal = locationRecords.Any(loc => loc.AssetId == referenceData.AssetId);
            }
            else
            {
                var cmsEventRecord = dataRecord as CmsEventRecordView;
                if (cmsEventRecord != null)
                {
                    var sourceAttribute = cmsEventRecord.Attributes.FirstOrDefault(att => att.Key == "EventSourceId");
                    if (sourceAttribute.IsNotNull())
                    {
                        // new Guid throws when StringValue is not in a Guid format, and that
                        // exception propagates out of WriteData.
                        var sourceId = new Guid(sourceAttribute.StringValue);
                        retVal = locationRecords.Any(loc => loc.AssetId == sourceId);
                    }
                }
            }
            return retVal;
        }

        public string AppendData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, Range<DateTime> dataRange, string description)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only a ReaderWriterPair is stored. When itemId is already present, the first pair stays
        /// and the new one is ignored, so replacing a pair needs RemoveItem first.
        /// </summary>
        public void AddOrUpdateItem(Guid itemId, object item)
        {
            lock (_lock)
            {
                if (item is ReaderWriterPair pair && !Writers.TryGetValue(itemId, out var existingItem))
                {
                    Log.AtInfo("Updating aggregate writer: " + itemId + " with reader: " + pair.Reader.DatabaseName + " and writer");
                    Writers[itemId] = pair;
                }
            }
        }

        public void RemoveItem(Guid itemId)
        {
            lock (_lock)
            {
                // Removing an id that is not present does nothing.
                Writers.Remove(itemId);
            }
        }

        /// <summary>
        /// Returns true unless some writer's ClearData returns false. Every eligible writer is
        /// still called after a failure; for example, results true, false, true give false.
        /// </summary>
        public bool ClearData(CrashFileTypes fileType)
        {
            var retVal = true;
            foreach (var writer in Writers)
            {
                if (writer.Value.Writer.IsNotNull() && writer.Value.Writer is IBufferedDataRemover)
                {
                    var result = ((IBufferedDataRemover)writer.Value.Writer).ClearData(fileType);
                    // Once retVal is false it stays false, because a true result keeps the current
                    // value.
                    retVal = result ? retVal : result;
                }
            }
            return retVal;
        }
    }

    /// <summary>
    /// Pairs a CMSDatabase reader with a CMSHistoricalDatabaseWriter, exposed through the buffered
    /// interfaces. The aggregator reads RackName and DatabaseName from the reader.
    /// </summary>
    public class ReaderWriterPair
    {
        public ReaderWriterPair(CMSDatabase read, CMSHistoricalDatabaseWriter write)
        {
            Reader = read;
            Writer = write;
        }

        public IBufferedDataRetrieval Reader { get; }
        public IBufferedDataWriter Writer { get; }
    }
}
