using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.Core.Interfaces;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// This was not implemented originally because we already had the 
    /// code working for reading, so we figured writing was an extension 
    /// of it. However, writing back to PI definitely is not, so implementing this
    /// class was necessary to write back to AF/PI directly vs. going through 
    /// the CrashTranslator from CrashRecovery.
    /// </summary>
    public partial class PiAFDataWriter : IBufferedDataWriter, IClientService
    {
        private PiTagManager piTagManager;
        protected ITagResolver resolver;
        private readonly int codePage;
        private PIServer piServer;
        /// <summary>
        /// Holds PI points keyed by Guid for reuse across writes.
        /// </summary>
        protected IDictionary<Guid, PIPoint> piPointMap = new Dictionary<Guid, PIPoint>();

        #region Constructor
        public PiAFDataWriter(ITagResolver tagResolver, int codePage)
        {
            resolver = tagResolver;
            this.codePage = codePage;
            piTagManager = new PiTagManager(codePage);
        }
        #endregion

        #region IBufferedDataWriter

        public string Error { get; private set; }

        public string DatabaseName
        {
            // Always empty for this writer.
            get { return String.Empty; }
        }

        /// <summary>
        /// Connects to the PI server of the given name; the points are found again by the next
        /// WriteConfiguration.
        /// </summary>
        public void Initialize(string databaseName)
        {
            piPointMap.Clear();
            piServer = new PIServers()[databaseName];
            piServer?.Connect(false);
        }

        public void CloseWriter()
        {
            piPointMap.Clear();
            piServer = null;
        }

        /// <summary>
        /// Maps each record of the rack that has a value point on the PI server to that point.
        /// </summary>
        public string WriteConfiguration(IList<Record> configRecords, DateTime timestamp, bool fromCms)
        {
            var rack = configRecords.OfType<SystemRecord>().FirstOrDefault(r => r.RackName.IsNotNullOrEmpty());
            if (piServer == null || rack == null)
            {
                return string.Empty;
            }

            try
            {
                var points = SetpointPiAFManager.GetExistingPoints(rack.RackName, piServer, piTagManager);
                var tagMap = SetpointPiAFManager.GetExpectedTagNameMap(configRecords, resolver, codePage, rack.Id, rack.RackName, string.Empty, new List<Measurement>(), new List<Waveform>());
                foreach (var kvp in tagMap)
                {
                    var valueTag = kvp.Value.FirstOrDefault(tag => tag.Item1 == SetpointTagType.Value);
                    var point = valueTag == null ? null : points.FirstOrDefault(p => p.Name == valueTag.Item2);
                    if (point != null)
                    {
                        piPointMap[kvp.Key] = point;
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                ex.Log("Failed to map PI points of rack: " + rack.RackName);
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes the values of the fast trend records whose ids have a PI point; other records
        /// are not written.
        /// </summary>
        public string WriteData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, DateTime startTime, DateTime endTime, string description)
        {
            var values = new List<AFValue>();
            foreach (var fastTrend in dataRecords.OfType<IFastTrend>())
            {
                if (piPointMap.TryGetValue(fastTrend.Id, out var point))
                {
                    values.Append(fastTrend.GetAll().Select(v => new AFValue { PIPoint = point, Timestamp = v.TimeValue, Value = v.DataValue }));
                }
            }

            try
            {
                if (values.Any())
                {
                    AFHelper.WritePiValues(values, piServer, AFUpdateOption.InsertNoCompression, values.Count);
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                ex.Log("Failed to write PI values: " + values.Count);
            }

            return string.Empty;
        }

        public string AppendData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, Range<DateTime> dataRange, string description)
        {
            return WriteData(databaseName, fileType, dataRecords, dataRange.Start, dataRange.End, description);
        }

        public string GetCurrentFileName(CrashFileTypes fileType, string description)
        {
            throw new NotSupportedException();
        }

        public long GetFileSize(CrashFileTypes fileType)
        {
            throw new NotSupportedException();
        }

        public void WriteInformation(Stream infoStream, string infoName)
        {
            throw new NotSupportedException();
        }

        public bool SaveFile(string fileName)
        {
            throw new NotSupportedException();
        }

        public void Delete(string fileName)
        {
            throw new NotSupportedException();
        }

        public bool DeleteOldestData(Func<bool> needDeleteMore)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region IClientService

        public void Start()
        {
        }
        #endregion
    }
}
