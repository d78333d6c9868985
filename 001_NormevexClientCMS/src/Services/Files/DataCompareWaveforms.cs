/*
 * For each Waveform record in the CMS configuration, compares the waveform-start timestamps read
 * from the file with those from the connected data store over the same date range. For each
 * waveform, the source path and asset id are resolved first, then both sides are queried. The
 * method writes an OK or FAIL line with both counts and, on a mismatch, lists the timestamps that
 * differ. Both sequences are then checked for time going backwards, and the buffered results are
 * flushed after each waveform.
 */
using Normevex.Core;
using Normevex.Core.Client.Collections;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client.Interfaces;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.IO;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Devices.Files.LogFiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core.Client.HashGenerators;

namespace Normevex.Client.CMS.Services.Files
{
    public class DataCompareWaveforms : DataCompare
    {
        public DataCompareWaveforms(IDataStore dataStore, IProvider provider) : base(dataStore, provider)
        {
        }

        protected override bool CompareData()
        {
            // The same start and end bound both the file query and the data-store query for every
            // waveform.
            var dateRange = GetRange();
            var start = dateRange.Start;
            var end = dateRange.End;

            var onlyWaveforms = CmsFile.GetConfiguration().OfType<Waveform>().ToList();

            Write($"Comparing {onlyWaveforms.Count} waveforms.");
            FlushResults();

            // The configuration is fetched again for each waveform and passed as the record list
            // that GetPath searches for the measurement id.
            onlyWaveforms.RunForEach(waveform => { WaveformSampleCountsAreTheSame(start, end, waveform, CmsFile.GetConfiguration()); });

            Log.AtInfo("Waveform Comparison Complete");

            // Returns false once every waveform has been processed, whatever the individual
            // comparisons found.
            return false;
        }

        private void WaveformSampleCountsAreTheSame(DateTime start, DateTime end, Waveform waveform, IList<Record> records)
        {
            var sourceKey = GetPath(waveform.MeasurementId, records);

            Guid cmsAssetId = LookupAssetId(sourceKey);

            var fileValues = GetFileValues(CrashFileTypes.Waveform, start, end, waveform.Id);

            // Builds a time service with its time source off, pinned to the comparison range
            // converted to local time, so the data-store request covers only that window.
            var timeRange = new TimeAndModeService(TimeSources.Off, Provider, null, null, null, null, "yo_temp", null);
            timeRange.SetTimeAndMode(DateTime.MinValue, new Range<DateTime>(start.ToLocalTime(), end.ToLocalTime()));

            var timeSamples = new List<DateTime>();
            Log.It("Connected Source Data Retrieval", () =>
            {
                var allData = DataStore.GetData(Guid.NewGuid(),
                    new List<SubscriberPreferences>
                    {
                        new SubscriberPreferences(cmsAssetId, "", "", Guid.Empty, Guid.Empty, Guid.Empty)
                    },
                    new List<ITimeService> {timeRange});


                foreach (var connectedDatum in allData)
                    foreach (var timeSeriesData in connectedDatum)
                        timeSamples.Append(timeSeriesData.Points.Where(x => x.IsWaveformStart).Select(x => x.TimeValue));
            });

            ClearResultBuffer();

            // Only source timestamps inside the inclusive range are counted, while the file count
            // below covers every waveform-start point returned.
            var cmsCount = timeSamples.Count(x => x >= start && x <= end);

            if (cmsCount != fileValues.Points.Count(x => x.IsWaveformStart))
            {
                Write($"FAIL: Waveform Sample Count ({waveform.Id}) {sourceKey} - file: {fileValues.Points.Count(x => x.IsWaveformStart)}, cms: {cmsCount}");
                var fileSamples = fileValues.Points.Where(x => x.IsWaveformStart).ToList();

                // Two-pointer merge that assumes both lists are ascending: for file [1,2,4] and
                // source [1,3,4], the 1s match, then " F 2" is added and j moves on, then " S3" is
                // added and k moves on, and finally the 4s match.
                int j = 0;
                int k = 0;
                string output = "";
                // Stops when either list runs out, so extra entries after that point are not
                // listed.
                while (j < fileSamples.Count && k < timeSamples.Count)
                {
                    if (fileSamples[j].TimeValue != timeSamples[k])
                        if (fileSamples[j].TimeValue < timeSamples[k])
                        {
                            output += " F " + fileSamples[j].TimeValue;
                            ++j;
                        }
                        else
                        {
                            output += " S" + timeSamples[k];
                            ++k;
                        }
                    else
                    {
                        ++j; ++k;
                    }


                }
                Write(output);
            }
            else
                Write($"OK: Waveform Sample Count ({waveform.Id}) {sourceKey} - {cmsCount}");

            // Both order checks run whether or not the counts matched.
            CheckOutOfOrderWaveform($"source: {sourceKey}", timeSamples);
            CheckForOutOfOrderData($"file: {sourceKey}", fileValues.Points);

            FlushResults();
        }

        private void CheckOutOfOrderWaveform(string name, List<DateTime> timeSamples)
        {
            // Starting from MinValue means the first timestamp can never be reported as going
            // backwards.
            var last = DateTime.MinValue;
            foreach (var ts in timeSamples)
            {
                if (ts < last) { Write("Fail: waveform (" + name + ") went backwards at " + ts); }
                last = ts;
            }
        }

        private bool CheckForOutOfOrderData(string source, IList<NormevexValue> values)
        {
            var count = 0;
            var result = false;
            var last = DateTime.MinValue;
            foreach (var pt in values)
            {
                // Only a strict decrease is flagged, so repeated equal timestamps pass; count
                // gives the index of the offending point.
                if (last > pt.TimeValue)
                {
                    result = true;
                    Write($"   FAIL: ({source}) Out of order data at [{count}] {last} >> {pt}");
                }
                last = pt.TimeValue;
                count++;
            }
            return result;
        }

        private TimeSeriesData GetFileValues(CrashFileTypes type, DateTime start, DateTime end, Guid assetId)
        {
            // Asks for raw values from the file in UTC with no point limit, and uses only the
            // first series returned.
            var data = CmsFile.GetValues(type, new List<CacheId> { new CacheId(assetId, Guid.Empty) }, start.ToUniversalTime(), end.ToUniversalTime(), int.MaxValue, DataRetrievalAlgorithm.Raw, new CancellationTokenSource());

            // Points are converted to local time in place, so the caller gets local timestamps.
            data.First().Points.Each(x => x.TimeValue = x.TimeValue.ToLocalTime());
            var distinctItems = data.First().Points.Distinct(NormevexValueComparer.Compare).ToList();

            // Duplicates are only logged, and the full list including them is returned.
            if (distinctItems.Count != data.First().Points.Count)
            {
                Log.AtError($"Points are not distinct: {distinctItems.Count} to {data.First().Points.Count}");
            }
            return data.First();
        }
    }
}
