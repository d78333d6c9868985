/*
 * Contract for turning incoming data records into compressed and uncompressed time-series lists
 * for a named display. Initialize supplies config records, two exception-deviation services, a
 * per-Guid map of (long, DateTime) pairs and the AF manager. ProcessData returns a DateTime range,
 * the same type PostProcessData takes as dataTime.
 */
using System;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.DataSources;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IAFData
    {
        Range<DateTime> ProcessData(IList<Record> dataRecords,
            IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData,
            string displayName, bool forceProcessing);
        void PostProcessData(Range<DateTime> dataTime, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName);

        /// <summary>
        /// lastTimestampMap is passed as a dictionary reference, so entries that either side adds
        /// or changes are seen by the other.
        /// </summary>
        void Initialize(IList<Record> configRecords, IExceptionDeviationService adaptiveException, IExceptionDeviationService piException,
            IDictionary<Guid, Tuple<long, DateTime>> lastTimestampMap, CoreDisplay.Adapter.AF.IAFManager afManager);
    }
}
