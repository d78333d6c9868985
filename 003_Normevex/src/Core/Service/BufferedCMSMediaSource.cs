using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Service
{
    /// <summary>
    /// One CMS media file (a zipped set of crash files) as a database: Initialize opens the file
    /// and buffers its configuration and data, which are then read as from any buffered database;
    /// written data goes both into the file and into the buffer.
    /// </summary>
    public class BufferedCMSMediaSource : IBufferedDataRetrieval, IBufferedDataWriter, IBufferedDataWriterEvents, IClientService
    {
        #region Private Members
        private readonly IMediaReaderWriter media;
        private readonly MediaDataAdapter mediaData;
        private readonly BufferService bufferedData;
        private string fileName = string.Empty;
        #endregion

        public BufferedCMSMediaSource(Guid id, IMediaReaderWriter media, string nameId)
        {
            Id = id;
            this.media = media;
            mediaData = new MediaDataAdapter(media);
            bufferedData = new BufferService(media?.FileTimeHelper, nameId);
        }

        #region Properties
        /// <summary>
        /// Identifies this source among the media sources of the program.
        /// </summary>
        public Guid Id { get; }

        public int DynamicDataCacheSize
        {
            get => mediaData.DynamicDataCacheSize;
            set => mediaData.DynamicDataCacheSize = value;
        }

        public int StaticDataCacheSize
        {
            get => mediaData.StaticDataCacheSize;
            set => mediaData.StaticDataCacheSize = value;
        }

        public string DatabaseName { get; private set; } = string.Empty;

        public string RackName { get; private set; } = string.Empty;

        public string Error { get; private set; } = string.Empty;
        #endregion

        public void Start()
        {
        }

        #region Open and Close
        /// <summary>
        /// Opens the media file and buffers its configuration, fast trends, waveforms, events and
        /// reference data; a file that does not exist yet starts empty and is written to.
        /// </summary>
        public void Initialize(string databaseName, string rackName)
        {
            try
            {
                Error = string.Empty;
                fileName = databaseName;
                DatabaseName = Path.GetFileNameWithoutExtension(databaseName);
                RackName = rackName;
                var exists = File.Exists(databaseName);
                media.SetFileReference(databaseName, exists);
                if (!exists)
                {
                    return;
                }
                var config = mediaData.GetConfiguration();
                bufferedData.SetConfig(config.ToStream());
                var cancel = new CancellationTokenSource();
                var ids = config.OfType<Measurement>().Select(m => m.Id).ToList();
                var records = mediaData.GetFtFileContents(ids, DateTime.MinValue, DateTime.MaxValue, cancel).OfType<Record>().ToList();
                foreach (var waveform in config.OfType<Waveform>())
                {
                    records.AddRange(mediaData.GetWaveformCrashData(waveform.MeasurementId, DateTime.MinValue, DateTime.MaxValue, DataRetrievalAlgorithm.Recorded, cancel));
                }
                records.AddRange(mediaData.GetAllEventData(cancel));
                records.AddRange(mediaData.GetAllReferenceData(cancel));
                bufferedData.BufferData(records, false, false, true);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                ex.Log("Failed to open CMS media: " + databaseName);
            }
        }

        public void Initialize(string databaseName)
        {
            Initialize(databaseName, Path.GetFileNameWithoutExtension(databaseName));
        }

        public void CloseReader()
        {
            mediaData.Close();
        }

        public void CloseWriter()
        {
            mediaData.Close();
        }

        public bool IsActive()
        {
            return fileName.IsNotNullOrEmpty();
        }
        #endregion

        #region IBufferedDataRetrieval
        public IList<Record> GetConfiguration() => bufferedData.GetConfiguration();
        public IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc) => bufferedData.GetValue(fileType, idList, sampleTimeUtc);
        public IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
            => bufferedData.GetValues(fileType, idList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
        public int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc) => bufferedData.GetValueCount(fileType, id, startTimeUtc, endTimeUtc);
        public DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc) => bufferedData.GetMinDataTime(fileType, idList, startTimeRangeUtc, endTimeRangeUtc);
        public IList<string> GetInformationItems() => mediaData.GetInformationItems();
        public MemoryStream GetInformation(string itemName) => mediaData.GetInformation(itemName);
        public IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId) => bufferedData.GetFileIntervals(rackId);
        #endregion

        #region IBufferedDataWriter
        public string GetCurrentFileName(CrashFileTypes fileType, string description)
        {
            return fileName;
        }

        public long GetFileSize(CrashFileTypes fileType)
        {
            return File.Exists(fileName) ? new FileInfo(fileName).Length : 0;
        }

        public void WriteInformation(Stream infoStream, string infoName)
        {
            mediaData.WriteInformation(infoStream, infoName);
        }

        /// <summary>
        /// Copies the opened media file, with everything written to it, to the file name.
        /// </summary>
        public bool SaveFile(string saveFileName)
        {
            var saved = mediaData.Save(saveFileName);
            if (saved)
            {
                Written(DatabaseName, saveFileName);
            }
            return saved;
        }

        public void Delete(string deleteFileName)
        {
            mediaData.Delete();
            Deleted(DatabaseName, new List<string> { deleteFileName });
        }

        /// <summary>
        /// The media is one file: while more space is needed its data is cleared, fast trends and
        /// waveforms first.
        /// </summary>
        public bool DeleteOldestData(Func<bool> needDeleteMore)
        {
            var deleted = false;
            foreach (var fileType in new[] { CrashFileTypes.FastTrend, CrashFileTypes.Waveform, CrashFileTypes.Event })
            {
                if (!needDeleteMore())
                {
                    break;
                }
                deleted |= mediaData.ClearCrashFile(fileType);
            }
            return deleted;
        }

        public string WriteConfiguration(IList<Record> configRecords, DateTime timestamp, bool fromCms)
        {
            mediaData.WriteConfigData(configRecords.ToStream());
            bufferedData.SetConfig(configRecords.ToStream());
            Written(DatabaseName, fileName);
            return fileName;
        }

        /// <summary>
        /// The records are filed under the start time and buffered for reading back.
        /// </summary>
        public string WriteData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, DateTime startTime, DateTime endTime, string description)
        {
            mediaData.WriteCrashData(startTime, fileType, dataRecords.ToStream(), description);
            bufferedData.BufferData(dataRecords, false, false, true);
            Written(databaseName, fileName);
            return fileName;
        }

        public string AppendData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, Range<DateTime> dataRange, string description)
        {
            return WriteData(databaseName, fileType, dataRecords, dataRange.Start, dataRange.End, description);
        }
        #endregion

        #region IBufferedDataWriterEvents
        public event Action<string, IList<string>> DeletedEvent;
        public event Action<string, string> WrittenEvent;

        public void Deleted(string databaseName, IList<string> fileList)
        {
            DeletedEvent?.Invoke(databaseName, fileList);
        }

        public void Written(string databaseName, string writtenFileName)
        {
            WrittenEvent?.Invoke(databaseName, writtenFileName);
        }

        public void RegisterEvents(IService serviceEvents)
        {
        }

        public void HeartBeat()
        {
        }
        #endregion
    }
}
