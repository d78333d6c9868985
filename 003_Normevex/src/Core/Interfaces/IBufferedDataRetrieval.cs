/*
 * Declares a reader over buffered rack data that is set up by Initialize with a database name and
 * a rack name. Value, count and minimum-time queries take a crash file type, CacheIds and UTC
 * times. It also lists configuration records, information items and file intervals, and
 * CloseReader ends reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Setpoint.Core.Service;
using System.Threading;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Model;
using Normevex.Core.Domain.Service;
using SetpointConnector.Data;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Numbering starts at 1, so default(DataRetrievalAlgorithm), which is 0, matches no named
    /// member, and an unset field of this type reads as 0.
    /// </summary>
    public enum DataRetrievalAlgorithm
    {
        Recorded = 1,
        PlotValues = 2,
        OnlyRecorded =3,
        Interpolation = 4,
        Expand = 5,
        NearestValue = 6,
        NonApplicable = 7
    }

    public interface IBufferedDataRetrieval 
    {
        string DatabaseName { get; }
        string RackName { get; }

        void Initialize(string databaseName, string rackName);
        string Error { get; }
        void CloseReader();
        bool IsActive();
        IList<Record> GetConfiguration();

        IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc);
        /// <summary>
        /// Takes a CancellationTokenSource rather than a token, along with a maxValues count and
        /// the algorithm to use.
        /// </summary>
        IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken);

        int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc);

        DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc);

        IList<string> GetInformationItems();
        MemoryStream GetInformation(string itemName);

        IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId);
    }
}
