using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.DataTranslator
{
    /// <summary>
    /// Reads and writes the configuration, crash, trend and event data held on a medium.
    /// </summary>
    public interface IMediaDataAdapter
    {
        int StaticDataCacheSize { get; set; }
        int DynamicDataCacheSize { get; set; }

        bool Save(string fileName);
        void Delete();
        IList<string> GetInformationItems();
        MemoryStream GetInformation(string itemName);
        bool ClearCrashFile(CrashFileTypes crashType);
        void WriteInformation(Stream infoStream, string infoName);
        void WriteConfigData(Stream configStream);
        void WriteCrashData(DateTime sampleTime, CrashFileTypes crashType, Stream dataStream, string description);
        IList<IFastTrend> GetFtFileContents(IList<Guid> idList, DateTime startTime, DateTime endTime, CancellationTokenSource cancelToken);
        IList<WaveformData> GetWaveformCrashData(Guid measurementRecordId, DateTime startTime, DateTime stopTime, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken);
        IList<Record> GetConfiguration();
        IList<Record> GetAllReferenceData(CancellationTokenSource cancelToken);
        IList<IFastTrend> GetAllFastTrendGroupData();
        IList<Record> GetAllEventData(CancellationTokenSource cancelToken);
        void Close();
    }
}
