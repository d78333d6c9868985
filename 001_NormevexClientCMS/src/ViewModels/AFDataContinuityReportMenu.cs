/*
 * Adds a single menu item that writes a waveform continuity report for the device elements found
 * under the first location in the edit store. Running it asks for a CSV file name and reads the
 * time service's current range. For each device it then pages through the recorded values of the
 * Data attribute, groups them into contiguous ranges with WaveformDataHelper and summarises the
 * longest and shortest. Results are gathered in a summary list and a range dictionary keyed by
 * asset id, and each device's list position becomes the index linking its summary row to its range
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF;
using Normevex.Core;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF.Data;
using OSIsoft.AF.Time;
using CsvHelper;
using CsvHelper.Configuration;
using CsvConfiguration = CsvHelper.Configuration.Configuration;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;

namespace Normevex.Client.CMS.ViewModels
{
    /// <summary>
    /// Holds one summary row per device; CsvHelper writes each public property as a column of the
    /// summary file. Index is the device's position in the element list and also names its range
    /// file.
    /// </summary>
    public class WaveformContinuityInformation
    {
        public int Index { get; set; }
        public Guid Id { get; set; }
        public string AssetPath { get; set; }
        public bool IsSync { get; set; }
        public int RangeCount { get; set; }
        public double LongestRangeInSeconds { get; set; }
        public int LongestRangeWaveformCount { get; set; }
        public double ShortestRangeInSeconds { get; set; }
        public int ShortestRangeWaveformCount { get; set; }
    }

    /// <summary>
    /// Holds one contiguous run of waveform samples. The start and end times are split into date,
    /// hour, minute, second, millisecond and ticks so that each becomes its own column in the range
    /// file; the range search fills in the three counts.
    /// </summary>
    public class WaveformContinuityTimeRange
    {
        private readonly DateTime startTime;
        private readonly DateTime endTime;

        public WaveformContinuityTimeRange(DateTime startTime, DateTime endTime)
        {
            this.startTime = startTime;
            this.endTime = endTime;
        }

        public DateTime StartDate { get { return startTime; } }
        public int StartHour { get { return startTime.Hour; } }
        public int StartMinute { get { return startTime.Minute; } }
        public int StartSecond { get { return startTime.Second; } }
        public int StartMillisecond { get { return startTime.Millisecond; } }
        public long StartTicks { get { return startTime.Ticks; } }

        public DateTime EndDate { get { return endTime; } }
        public int EndHour { get { return endTime.Hour; } }
        public int EndMinute { get { return endTime.Minute; } }
        public int EndSecond { get { return endTime.Second; } }
        public int EndMillisecond { get { return endTime.Millisecond; } }
        public long EndTicks { get { return endTime.Ticks; } }

        /// <summary>
        /// Number of samples in the run flagged as waveform start; the summary reports this as the
        /// waveform count of its longest and shortest range.
        /// </summary>
        public int WaveformStartConstants { get; set; }
        public int WaveformEndConstants { get; set; }
        public int WaveformPhaseTriggerConstants { get; set; }
    }

    public class AFDataContinuityReportMenu : IMenuProvider
    {
        private readonly IAFProvider provider;
        private readonly IStore editStore;
        private readonly IAFPIWrapper piWrapper;
        private readonly ITimeService timeService;

        public AFDataContinuityReportMenu(IAFProvider provider, IStore editStore, IAFPIWrapper piWrapper, ITimeService timeService) 
        {
            this.provider = provider;
            this.editStore = editStore;
            this.piWrapper = piWrapper;
            this.timeService = timeService;
        }

        /// <summary>
        /// Does nothing if the dialog is cancelled, any dependency is null, the store has no
        /// Location or no device elements come back. Otherwise every device is processed in list
        /// order, and both kinds of output are written once at the end.
        /// </summary>
        private void ExecuteRunContinuityReport()
        {
            var file = UI.ShowSaveDialog(ExportDialogTitle, ExportTypeFileFormat, true, "", null);
            
            if (file.IsNotNullOrEmpty())
            {
                if (provider != null && editStore != null && piWrapper != null && timeService != null)
                {
                    // Only the first Location the store returns is used as the root for the device
                    // search.
                    var row = editStore.All(new Location()).FirstOrDefault();

                    if (row != null)
                    {
                        var rowAssetId = row.AssetId;
                        var parentLocations = provider.GetElements(ref rowAssetId, NormevexAFElementType.NormevexDevice);
                        
                        // Item2 of the result holds the Start and End that bound the search for
                        // every device.
                        var dataRange = timeService.GetTime(CacheId.Empty);

                        if (parentLocations != null)
                        {
                            IList<WaveformContinuityInformation> wfInfo = new List<WaveformContinuityInformation>();
                            IDictionary<Guid, IList<WaveformContinuityTimeRange>> wfDetail = new Dictionary<Guid, IList<WaveformContinuityTimeRange>>();

                            for (var i = 0; i < parentLocations.Count; i++)
                            {
                                var location = parentLocations[i];
                                // The loop counter is passed as the index, so a device's summary
                                // row and range file share a number.
                                GetWaveformContinuity(location, dataRange.Item2.Start, dataRange.Item2.End, wfInfo, wfDetail, i);
                            }

                            ExportToCsv(file, wfInfo, wfDetail);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects one device's ranges into wfDetail and appends its summary to the list. If the
        /// Is Synchronous or Data Rate attribute, read at server time, is missing, the value stays
        /// false or 0.
        /// </summary>
        private void GetWaveformContinuity(
            Location wfLoc, DateTime startTime, DateTime endTime,
            IList<WaveformContinuityInformation> wfInformationList,
            IDictionary<Guid, IList<WaveformContinuityTimeRange>> wfDetail, int index)
        {
            var assetId = wfLoc.AssetId;
            var assetPath = provider.GetPath(ref assetId, false);

            var isSync = false;
            float dataRate = 0;
            var isSyncAttributeValue = provider.GetAttributeValue(ref assetId, @"Is Synchronous", provider.GetServerTime());
            if (isSyncAttributeValue != null)
            {
                isSync = Convert.ToBoolean(isSyncAttributeValue);
            }

            var dataRateAttributeValue = provider.GetAttributeValue(ref assetId, @"Data Rate", provider.GetServerTime());
            if (dataRateAttributeValue != null)
            {
                dataRate = Convert.ToSingle(dataRateAttributeValue);
            }

            IList<WaveformContinuityTimeRange> rangesList = new List<WaveformContinuityTimeRange>();
            // The entry is made before any data is read, so a device without a Data attribute or
            // PI point still gets an empty range list and a summary with zero counts. If two
            // devices share an asset id, the later list replaces the earlier one.
            wfDetail[assetId] = rangesList;

            var element = provider.GetAFElement(ref assetId);
            if (element != null)
            {
                var wfData = element.Attributes[@"Data"];
                if (wfData?.PIPoint != null)
                {
                    GetWaveformContinuityRanges(startTime, endTime, isSync, dataRate, rangesList, wfData);
                }
            }

            // detail processing time range summary info
            WaveformContinuityTimeRange longestWfTimeRange = null;
            WaveformContinuityTimeRange shortestWfTimeRange = null;

            // Strict comparisons keep the first range on ties: durations of 5, 12, 12 and 3
            // seconds give the first 12-second range as longest and the 3-second range as
            // shortest.
            for (int i = 0; i < rangesList.Count; i++)
            {
                if (longestWfTimeRange == null
                    || rangesList[i].EndDate - rangesList[i].StartDate > longestWfTimeRange.EndDate - longestWfTimeRange.StartDate)
                {
                    longestWfTimeRange = rangesList[i];
                }

                if (shortestWfTimeRange == null
                    || rangesList[i].EndDate - rangesList[i].StartDate < shortestWfTimeRange.EndDate - shortestWfTimeRange.StartDate)
                {
                    shortestWfTimeRange = rangesList[i];
                }
            }

            // With no ranges, both durations and both waveform counts stay 0.
            var continuityInfo = new WaveformContinuityInformation() 
                                                                {
                                                                    AssetPath = assetPath, 
                                                                    Id = assetId,
                                                                    Index = index, 
                                                                    IsSync = isSync,
                                                                    RangeCount = rangesList.Count,
                                                                    LongestRangeInSeconds = longestWfTimeRange != null ? (longestWfTimeRange.EndDate - longestWfTimeRange.StartDate).TotalSeconds : 0,
                                                                    LongestRangeWaveformCount = longestWfTimeRange != null ? longestWfTimeRange.WaveformStartConstants : 0,
                                                                    ShortestRangeInSeconds = shortestWfTimeRange != null ? (shortestWfTimeRange.EndDate - shortestWfTimeRange.StartDate).TotalSeconds : 0,
                                                                    ShortestRangeWaveformCount = shortestWfTimeRange != null ? shortestWfTimeRange.WaveformStartConstants : 0,
                                                                };

            wfInformationList.Add(continuityInfo);
        }

        /// <summary>
        /// Reads recorded values from startTime onward in pages, then splits them into contiguous
        /// runs and adds one WaveformContinuityTimeRange per run to continuityRanges.
        /// </summary>
        private void GetWaveformContinuityRanges(DateTime startTime, DateTime endTime, bool isSync, float dataRate, IList<WaveformContinuityTimeRange> continuityRanges, AFAttribute wfData)
        {
            // create the time range search boundaries
            var rangeStart = startTime;

            IList<NormevexValue> mergedValues = new List<NormevexValue>();

            // create a dumby wf helper to check for contiguous waveform data [requires sync and data rate attributes]
            var wfHelper = new WaveformDataHelper(CacheId.Empty, isSync, dataRate, new List<CacheId>(), null, int.MaxValue);

            // AF wf source used to convert piData to mValue...
            var afWaveformSource = new AFWaveformDataSource(null, null, null, null, string.Empty);

            // -- 'retrieve' the raw wf data --
            mergedValues.Clear();

            try
            {
                // Pages through up to 50000 recorded values per call. Each next page starts at the
                // last timestamp returned, and paging stops once that timestamp passes endTime or
                // a page brings no new values.
                var isFirstPage = true;
                do
                {
                    var afValues = piWrapper.RecordedValuesByCount(wfData, rangeStart, 50000, true,
                        AFBoundaryType.Inside, null, string.Empty);

                    // Later pages begin with the values already taken at the previous last timestamp.
                    while (!isFirstPage && afValues.Count > 0 && afValues[0].Timestamp.ToLocalTime() <= rangeStart)
                    {
                        afValues.RemoveAt(0);
                    }

                    // For example, if a page ended at 10:00:05, the next page starts at 10:00:05
                    // and its leading values stamped at or before that time are dropped; a page
                    // holding only such values ends the paging here.
                    if (afValues.Count == 0) break;
                    isFirstPage = false;
                    mergedValues.Append(AFWaveformDataSource.ConvertAFSamplesToNormevexValues(afValues, new List<AFValue>()));

                    // get the last afValue time (as Normevex UTC time) and use this as the nextvalet search boundary...
                    rangeStart = afValues[afValues.Count - 1].Timestamp.ToLocalTime();

                } while (rangeStart <= endTime);
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, and the range search below still runs.
                e.Log("Failed to GetWaveformContinuityRanges (PiWrapper.RecordedValuesByCount");
            }

            // -- Use the WfHelper to find sample ranges [NOTE: start + duration < next sample + duration indicate a 'gap']
            var index = 0;
            while (index < mergedValues.Count)
            {
                // Each search starts at the first sample not yet assigned to a range and returns
                // the contiguous run that begins there.
                var currentRange =
                    wfHelper.FindContiguousSampleForward(
                        mergedValues.Skip(index).ToList(),
                        mergedValues[index].TimeValue);
                // An empty run would never advance index, so it ends the loop. A run that starts
                // after endTime also ends it, and later samples are not reported.
                if (currentRange.Count == 0 || currentRange[0].TimeValue > endTime) break;

                // add contiguous ranges to the pass reference
                if (index < mergedValues.Count || currentRange[currentRange.Count - 1].TimeValue > endTime)
                {
                    // The range spans the first to last sample time of the run, and the three
                    // counts tally samples flagged as waveform start, end and phase trigger.
                    continuityRanges.Add(new WaveformContinuityTimeRange(currentRange[0].TimeValue, currentRange[currentRange.Count - 1].TimeValue)
                                                                {
                                                                    WaveformStartConstants = currentRange.Count(wf => wf.IsWaveformStart),
                                                                    WaveformEndConstants = currentRange.Count(wf => wf.IsWaveformEnd),
                                                                    WaveformPhaseTriggerConstants = currentRange.Count(wf => wf.IsPhaseTrigger)
                                                                });
                }

                // Advancing by the run length moves to the first sample after the run: with 10
                // values and a first run of 4, the next search starts at index 4.
                index += currentRange.Count;
                // The range object already holds its times and counts, so clearing the run list
                // does not change it.
                currentRange.Clear();
            }
        }

        /// <summary>
        /// Writes one summary file and one range file for each device that has an entry in
        /// wfDetailList, naming each by appending to the chosen path: report.csv becomes
        /// report.csv_ContinuitySummary.csv, and index 0 gives report.csv_ContinuityRange_0.csv.
        /// </summary>
        private static void ExportToCsv(string file, IList<WaveformContinuityInformation> wfInfoList, IDictionary<Guid, IList<WaveformContinuityTimeRange>> wfDetailList)
        {
            string exportFile = file + @"_ContinuitySummary.csv";

            // Fields are tab-separated, never quoted and trimmed, and numbers and dates follow the
            // current culture.
            var config = new CsvConfiguration(System.Globalization.CultureInfo.CurrentCulture) { Delimiter = "\t", ShouldQuote = (_, __) => false, TrimOptions = TrimOptions.Trim };
            
            // export the summary file
            using (StreamWriter streamWriter = new StreamWriter(exportFile, false, Encoding.Unicode))
            {
                // Files are written as UTF-16, and any existing file is overwritten because the
                // writer is opened with append set to false.
                CsvWriter csvWriter = new CsvWriter(streamWriter, config, false);
                csvWriter.WriteRecords(wfInfoList);
            }

            foreach (var wfInfo in wfInfoList)
            {
                if (wfDetailList.TryGetValue(wfInfo.Id, out var rangesList))
                {
                    int index = wfInfo.Index;
                    var exportSummaryFile = file + "_ContinuityRange_" + index + ".csv";

                    using (StreamWriter streamWriter = new StreamWriter(exportSummaryFile, false, Encoding.Unicode))
                    {
                        CsvWriter csvWriter = new CsvWriter(streamWriter, config, false);
                        csvWriter.WriteRecords(rangesList);
                    }
                }
            }
        }

        private static string ExportDialogTitle { get { return "AF Waveform Continuity Report"; } }
        
        /// <summary>
        /// Single CSV filter for the save dialog; the chosen name still gets the suffixes added in
        /// ExportToCsv.
        /// </summary>
        private static string ExportTypeFileFormat { get { return "CSV File (*.csv) |*.csv"; } }
        
        /// <summary>
        /// Returns the menu item in a one-element list paired with 12f. Each call creates a new
        /// item with fresh random Id and AssetId values, and its command runs the report.
        /// </summary>
        public Tuple<float, IEnumerable<Location>> GetMenuItems()
        {
            return Tuple.Create<float, IEnumerable<Location>>(12f, new List<Location>() { new Location() { Id = Guid.NewGuid(), Name = "Waveform Continuity Report", AssetId = Normevex.Core.Model.Guid<IAsset>.NewGuid(), Command = new ParameterlessDelegateCommand(ExecuteRunContinuityReport), Tooltip = "Creates CSV Files with waveform continuity time ranges" } });
        }
    }

}
