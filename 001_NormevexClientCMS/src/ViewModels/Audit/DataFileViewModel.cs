/*
 * Exports CMS data files as tab-separated text in UTF-16 under .csv names. It handles either one
 * file picked in a dialog or every matching file found recursively under SourceFolder, with the
 * batch output going to TargetFolder. Both commands lead to ExtractDataInner, which chooses a
 * reader by the source extension and, for .cmdc, .cmds and .evnt files, by the interpretation type
 * read from the file header. Most readers build a map from a column id to a list of values, and
 * WriteDataMap lays that map out as side-by-side blocks of columns. Large inputs are split into
 * numbered files, while configuration and record-set files are written one row per record instead.
 */
namespace Normevex.Client.CMS.ViewModels.Audit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using System.IO;

    using Visibility = System.Windows.Visibility;

    /// <summary>
    /// All work happens inside the two commands; there is no loaded data, so LoadData and ClearData
    /// are empty.
    /// </summary>
    public class DataFileViewModel : ViewModel
    {
        #region Commands
        /// <summary>
        /// Prompts for one data file and writes its export into the same folder.
        /// </summary>
        public ICommand ExtractData { get; set; }
        /// <summary>
        /// Exports every supported file found under SourceFolder into TargetFolder.
        /// </summary>
        public ICommand ExtractDataFiles { get; set; }

        #endregion Commands

        #region Properties

        public string SourceFolder { get { return sourceFolder; } set { Set(ref sourceFolder, value, "SourceFolder"); } }
        public string TargetFolder { get { return targetFolder; } set { Set(ref targetFolder, value, "TargetFolder"); } }

        /// <summary>
        /// Both folders start as C:\Temp until the view sets them.
        /// </summary>
        private string sourceFolder = "C:\\Temp";
        private string targetFolder = "C:\\Temp";
        #endregion Properties

        /// <summary>
        /// Initializes a new instance of the <see cref="DataFileViewModel" /> class.
        /// </summary>
        public DataFileViewModel()
        {
            this.ExtractData = new ParameterlessDelegateCommand(this.ExecuteExtractData);
            // The lambda reads SourceFolder and TargetFolder when the command runs, not when it is
            // created, so edits made before execution take effect.
            this.ExtractDataFiles = new ParameterlessDelegateCommand(() => { this.ExecuteExtractDataFiles(this.SourceFolder, this.TargetFolder); });

            this.NameId = "DataFile";
        }

        #region Public Methods


        /// <summary>
        /// Nothing is cached between extractions, so there is no state to clear or reload.
        /// </summary>
        protected override void ClearData()
        {
        }

        protected override void LoadData()
        {
        }

        /// <summary>
        /// The dialog filter offers .cmdc, .cmds, .mdat and .evnt only, although ExtractDataInner
        /// also handles .met and .set.
        /// </summary>
        private void ExecuteExtractData()
        {
            var sourceFilePath = UI.ShowOpenDialog("CMSSD Data File (*.cmdc, *.cmds, *.mdat, *.evnt) |*.cmdc;*.cmds;*.mdat;*.evnt", "Data File Extractor", true);

            // Nothing is written when the dialog returns no path.
            if (sourceFilePath.IsNotNullOrEmpty())
            {
                // The output sits beside the input with its extension replaced, e.g.
                // D:\logs\a.cmdc becomes D:\logs\a.csv; .mdat inputs get a further suffix from
                // ExtractDataInner, so a small one becomes a_000.csv.
                var destFilePath = Path.Combine(Path.GetDirectoryName(sourceFilePath), Path.GetFileNameWithoutExtension(sourceFilePath) + ".csv");
                this.ExtractDataInner(sourceFilePath, destFilePath);
            }
        }

        /// <summary>
        /// Processes all files of specified types (ie. *.cmdc) within an input folder and extracts data and events into output csv file
        /// </summary>
        /// <param name="targetFolder">the input folder</param>
        /// <param name="destFolder">the ouput folder for the csv files</param>
        public void ExecuteExtractDataFiles(string targetFolder, string destFolder)
        {
            // Each mask is a separate pass, so the folder tree is scanned once per extension and
            // output names are grouped by type.
            var searchMasks = new List<string> { "*.cmdc", "*.cmds", "*.mdat", "*.evnt", "*.met", "*.set"};

            foreach (var patternMatch in searchMasks)
            {
                this.ExtractFileType(targetFolder, destFolder, patternMatch);
                Log.AtInfo("Data extraction for file type: " + patternMatch + " completed");

            }

            Log.AtInfo("Data Extraction for folder " + targetFolder + " completed");
        }

        private void ExtractFileType(string targetFolder, string destFolder, string patternMatch)
        {
            // Subfolders are searched too, and the list is materialized first so the count can be
            // logged before any file is opened.
            var validationFiles = Directory.EnumerateFiles(targetFolder, patternMatch, SearchOption.AllDirectories).ToList();
            Log.AtInfo("Found " + validationFiles.Count + " data files within folder " + targetFolder + " outputing to " + destFolder);

            int count = 0;
            // Drops the leading "*." from the mask, e.g. "*.cmdc" gives "cmdc".
            string fileTypeExtension = patternMatch.Remove(0,2);

            foreach (var sourceFilePath in validationFiles)
            {
                ++count;
                // Files are numbered per type in enumeration order, e.g. the second .cmdc found
                // becomes cmdc2.csv, and the count restarts for each mask; sources from different
                // subfolders all land flat in destFolder. Config files and compressed snapshot
                // files take their name from the source file instead.
                var destFilePath = Path.Combine(destFolder, fileTypeExtension + count.ToString() + ".csv");
                Log.AtInfo("   Extracting data for file: " + sourceFilePath);

                this.ExtractDataInner(sourceFilePath, destFilePath);
            }
        }

        /// <summary>
        /// The source is opened once and the same stream goes to whichever reader matches, so each
        /// read continues from the position the previous one left. The dictionary maps a column id
        /// to its values, and WriteDataMap turns each key into one block of columns.
        /// </summary>
        protected void ExtractDataInner(string sourceFilePath, string destFilePath)
        {
            using (var fs = File.OpenRead(sourceFilePath))
            {
                IDictionary<Guid, IList<NormevexValue>> normevexValues = new Dictionary<Guid, IList<NormevexValue>>();

                // ToLower makes the extension test case-insensitive.
                if (sourceFilePath.ToLower().EndsWith(".mdat"))             // CMS MetFile format
                {
                    int count = 0;
                    int sequence = 0;
                    string newFilePath = "";

                    var metMdat = new MetFile(MetFileType.DataFileDecompressed);
                    // MetFile validates the .mdat content into a separate stream, and records are
                    // read from that stream rather than from fs.
                    Stream validatedMemoryStream = metMdat.Validate(fs);

                    var records = validatedMemoryStream.ToObjects();

                    foreach (var record in records)
                    {
                        IList<NormevexValue> recordCollection = new List<NormevexValue>();
                        // By default each record gets its own column keyed by its Id. Reference
                        // data and the two event view types are instead pooled into one shared
                        // column each, under fixed ids that WriteDataMap recognizes and labels.
                        Guid valuesId = record.Id;

                        if (record is ReferenceData)
                        {
                            valuesId = new Guid("10000000-0000-0000-0000-000000000000");
                        }
                        else if (record is CmsEventRecordView || record is EventView)
                        {
                            valuesId = new Guid("20000000-0000-0000-0000-000000000000");
                        }

                        // Get-or-create: records with the same key add to the same list, so a
                        // column grows across records until the next chunk is flushed.
                        if (!normevexValues.TryGetValue(valuesId, out recordCollection))
                        {
                            recordCollection = new List<NormevexValue>();
                            normevexValues[valuesId] = recordCollection;
                        }

                        // Handle record type
                        var waveformData = record as WaveformData;
                        // A waveform adds its converted values to its own column and one summary
                        // row (first sample time, InterestingNess, Status) to the Guid.Empty
                        // column shared by all waveforms; only the values are added to count, not
                        // the summary row.
                        if (waveformData != null)
                        {
                            IList<NormevexValue> timestampCollection = new List<NormevexValue>();
                            if (!normevexValues.TryGetValue(Guid.Empty, out timestampCollection))
                            {
                                timestampCollection = new List<NormevexValue>();
                                normevexValues[Guid.Empty] = timestampCollection;
                            }

                            var recordValues = waveformData.ToNormevexValues();
                            count += recordValues.Count;

                            recordCollection.Append(recordValues);
                            // TimeStamps needs at least one entry, or indexing it throws.
                            timestampCollection.Append(new NormevexValue(FastTrendData.FromFirmwareTime(waveformData.TimeStamps[0]), waveformData.InterestingNess, waveformData.Status));
                        }
                        else
                        {
                            // Fast-trend records add all their points, and count grows by the
                            // number of points rather than by one per record.
                            var ifastTrend = record as IFastTrend;
                            if (ifastTrend != null)
                            {
                                var recordValues = ifastTrend.GetAll();
                                count += recordValues.Count();

                                recordCollection.Append(recordValues);
                            }
                            else
                            {
                                // An EventView becomes one row with severity as the value, the
                                // event code as the status and the channel as the description.
                                var eventView = record as EventView;
                                if (eventView != null)
                                {
                                    count++;
                                    recordCollection.Append(new NormevexValue(eventView.TimeStamp.ToUniversalTime(), Convert.ToDouble(eventView.Severity), Convert.ToUInt32(eventView.Event))
                                        { Description = new AssetAttribute() { Key = "Channel: ", StringValue = eventView.Channel }});
                                }
                                else
                                {
                                    var referenceData = record as ReferenceData;
                                    if (referenceData != null)
                                    {
                                        count++;
                                        // The value is the manual reference value only when
                                        // IsManual is set, otherwise 0; flags go to the status
                                        // column.
                                        recordCollection.Append(new NormevexValue(referenceData.DynamicTimestamp.ToUniversalTime(), referenceData.IsManual ? referenceData.ManualReferenceValue : 0, Convert.ToUInt32(referenceData.Flags))
                                        { Description = new AssetAttribute() { Key = "Name: ", StringValue = referenceData.Name } });
                                    }
                                    else
                                    {
                                        var cmsEvent = record as CmsEventRecordView;
                                        if (cmsEvent != null)
                                        {
                                            count++;
                                            int valNum = 0;
                                            // Both attributes are optional: a missing EventType
                                            // gives status 0, and a missing EventColor gives the
                                            // value "0".
                                            var attrNum = cmsEvent.Attributes.FirstOrDefault(att => att.Key == "EventType");
                                            if (attrNum != null) valNum = attrNum.IntValue;

                                            string valColor = "0";
                                            var attrColor = cmsEvent.Attributes.FirstOrDefault(att => att.Key == "EventColor");
                                            if (attrColor != null) valColor = attrColor.StringValue;

                                            string description = string.Empty;
                                            // The description lists every attribute as " Key:
                                            // value" pairs, including the two already used for
                                            // value and status.
                                            foreach (var attri in cmsEvent.Attributes)
                                            {
                                                description += string.Format(" {0}: {1}", attri.Key, attri.GetValue());
                                            }

                                            recordCollection.Append(new NormevexValue(cmsEvent.Event.CursorTime.ToUniversalTime(), Convert.ToDouble(valColor), Convert.ToUInt32(valNum))
                                            { Description = new AssetAttribute() { Key = "Info: ", StringValue = description } });
                                        }

                                    }
                                }
                            }
                        }

                        // only record 100000
                        if (count > 100000)
                        {
                            // Sequence starts at 1 for the first full chunk, so the remainder
                            // written after the loop takes the next number; when no chunk filled,
                            // the remainder goes to _000.
                            ++sequence;

                            // Output name comes from destFilePath, so the numbered names chosen
                            // by ExtractFileType are kept for .mdat files.
                            newFilePath = Path.Combine(Path.GetDirectoryName(destFilePath), Path.GetFileNameWithoutExtension(destFilePath) + 
                                    string.Format("_{0:000}", sequence) + ".csv");

                            // Each chunk file starts with a "CMS File" line followed by the
                            // WriteDataMap block.
                            using (var textWriter = new StreamWriter(newFilePath, false, System.Text.Encoding.Unicode))
                            {
                                textWriter.WriteLine("CMS File");
                                WriteDataMap(textWriter, normevexValues);
                            }

                            // The map is cleared after each flush, so every chunk starts with
                            // fresh columns, and a record type seen only earlier does not appear
                            // in later chunk files.
                            normevexValues.Clear();
                            count = 0;
                        }
                    }

                    // write remaining data
                    if (sequence > 0) ++sequence;
                    // For example, an input whose running count passes 100000 twice writes _001
                    // and _002 during the loop, and the remainder goes to _003; a file that never
                    // passes the limit gives only _000. The remainder file is written even when
                    // the map is empty, as happens when the last record triggered a flush.
                    newFilePath = Path.Combine(Path.GetDirectoryName(destFilePath), Path.GetFileNameWithoutExtension(destFilePath) +
                                    string.Format("_{0:000}", sequence) + ".csv");

                    using (var textWriter = new StreamWriter(newFilePath, false, System.Text.Encoding.Unicode))
                    {
                        textWriter.WriteLine("CMS File");
                        WriteDataMap(textWriter, normevexValues);
                    }

                    normevexValues.Clear();
                    count = 0;
                }
                else if (sourceFilePath.ToLower().EndsWith(".set") || sourceFilePath.ToLower().EndsWith(".met"))             // CMS MetFile format
                {
                    // ExtractConfigFile chooses its own output name from the source file.
                    this.ExtractConfigFile(sourceFilePath, destFilePath, fs);
                }
                else    // .evnt, .cmdc, .cmsd files
                {
                    // Reading the header advances fs, so each branch below reads its payload from
                    // just after the header; any interpretation type other than the three handled
                    // writes nothing.
                    var header = ProtoFileHeader.FromStream(fs);

                    if (header.InterpretationType == FileInterpretationType.Indexed)
                    {
                        // An indexed file becomes one export: two lines naming the interpretation
                        // type, then the column map.
                        using (var textWriter = new StreamWriter(destFilePath, false, System.Text.Encoding.Unicode))
                        {
                            textWriter.WriteLine("Interpretation Type");
                            textWriter.WriteLine(header.InterpretationType);

                            normevexValues = GetIndexedData(fs);

                            WriteDataMap(textWriter, normevexValues);
                        }
                    }
                    else if (header.InterpretationType == FileInterpretationType.RecordSet)
                    {
                        var records = Normevex.Core.Service.CMSDatabaseReaderWriter.GetRecordsetFileRecords(fs);

                        using (var textWriter = new StreamWriter(destFilePath, false, System.Text.Encoding.Unicode))
                        {
                            textWriter.WriteLine("Interpretation Type");
                            textWriter.WriteLine(header.InterpretationType);

                            // Record-set files are not turned into columns; each record gets one
                            // row with its Id, short type name, display name and PrettyPrint text.
                            textWriter.WriteLine("Id\tType\tName\tDetails");
                            foreach (var item in records)
                            {
                                textWriter.WriteLine(item.Id + "\t" + item.GetType().Name + "\t" + item.DisplayName + "\t" + item.PrettyPrint());
                            }
                        }
                    }
                    else if (header.InterpretationType == FileInterpretationType.IndexedCompressed)
                    {
                        // write snapshot data to multiple csv files

                        var largeSnapshotHeader = ProtoLargeFileHeader.FromStream(fs);

                        // count numbers the output files from _000, while Snapshotcount counts
                        // snapshots across all of them, so each new file resumes where the
                        // previous one stopped.
                        int count = 0;
                        int Snapshotcount = 0;

                        bool done = false;
                        do
                        {
                            // The name comes from the source file, placed in destFilePath's
                            // folder, so in a batch run the numbered name from ExtractFileType is
                            // not used; e.g. site.cmdc gives site_000.csv, site_001.csv and so on.
                            var newPath = Path.Combine(Path.GetDirectoryName(destFilePath), Path.GetFileNameWithoutExtension(sourceFilePath) + string.Format("_{0:000}", count++) + ".csv");

                            using (var textWriter = new StreamWriter(newPath, false, System.Text.Encoding.Unicode))
                            {
                                textWriter.WriteLine("Interpretation Type");
                                textWriter.WriteLine(header.InterpretationType);

                                textWriter.WriteLine("File Length\tSnapshot Count");
                                // Every split file repeats the large-file header values: total
                                // data length and snapshot count.
                                textWriter.WriteLine(largeSnapshotHeader.DataLength + "\t" + largeSnapshotHeader.Count);

                                long recordCount = 0L;
                                var lastPosition = fs.Position;
                                while (Snapshotcount < largeSnapshotHeader.Count)
                                {
                                    try
                                    {
                                        // The position is saved before each snapshot header so
                                        // that a failure can be logged with the offset where that
                                        // snapshot began.
                                        lastPosition = fs.Position;
                                        var snapshotHeader = ProtoSnapshotHeader.FromStream(fs);
                                        ++Snapshotcount;
                                        // Only snapshots that pass CheckCRC are written, but the
                                        // snapshot number has already counted the failed one.
                                        if (snapshotHeader.CheckCRC(fs))
                                        {
                                            textWriter.WriteLine("Snapshot #\tSnapshot Length\tStart Time\tEnd Time");
                                            textWriter.WriteLine(Snapshotcount + "\t" + snapshotHeader.Length + "\t" + snapshotHeader.StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + snapshotHeader.EndTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                                            normevexValues = GetIndexedData(fs);
                                            // WriteDataMap returns two header lines plus one per
                                            // row, so recordCount counts lines written; once it
                                            // passes 100000, the current file is closed and the
                                            // outer loop opens the next.
                                            recordCount += WriteDataMap(textWriter, normevexValues);

                                            // prepare next file
                                            if (recordCount > 100000) break;
                                        }
                                        else
                                        {
                                            // A corrupt snapshot ends the current file. Unless it
                                            // was the last snapshot, done stays false, so the
                                            // outer loop opens another file and reads the next
                                            // header from the current stream position.
                                            Log.AtError("EED::Snapshot #" + Snapshotcount + " is corrupt in " + sourceFilePath);
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ex.Log("Failed to process snapshot # " + Snapshotcount + " in file: "
                                            + sourceFilePath + " position: " + lastPosition + " length: " + fs.Length);
                                        // Any exception ends this file's extraction after logging,
                                        // and the files already written are kept.
                                        done = true;
                                        break;
                                    }
                                }

                                // Reaching the declared snapshot count ends the outer loop;
                                // otherwise another file is started.
                                if (Snapshotcount >= largeSnapshotHeader.Count) done = true;
                            }
                        } while (done == false);
                    }
                }
            }
        }

        /// <summary>
        /// Extract configuration files (*.set, *.met)
        /// </summary>
        private void ExtractConfigFile(string sourceFilePath, string destFilePath, FileStream fs)
        {
            // The file is validated in configuration mode and records are read from the returned
            // stream, as on the .mdat path.
            var configFile = new MetFile(MetFileType.Configuration);
            var tempFile = configFile.Validate(fs);

            var records = tempFile.ToObjects();

            // The output name comes from the source file, placed in destFilePath's folder;
            // destFilePath's own file name is not used.
            var csvFilePath = Path.Combine(Path.GetDirectoryName(destFilePath), Path.GetFileNameWithoutExtension(sourceFilePath) + ".csv");

            using (StreamWriter textWriter = new StreamWriter(csvFilePath, false, System.Text.Encoding.Unicode))
            {
                textWriter.WriteLine("CMS Configuration File");
                textWriter.WriteLine("Id\tType\tAsset Id\tParent Id\tName and Path\tLoc Type\tAttribute Key\tAttribute Value");

                foreach (var item in records)
                {
                    // write out asset information
                    Guid itemId = item.Id;
                    // These defaults remain for any record that is neither a Location nor an
                    // AssetAttribute, so such rows show only the id and type.
                    Guid assetId = Guid.Empty;
                    String parentId = String.Empty;
                    String nameAndPath = String.Empty;
                    String attrType = String.Empty;
                    String valueKey = String.Empty;
                    object valueValue = null;

                    // A Location fills the asset, parent, path and type columns and leaves the
                    // attribute columns empty.
                    var loc = item as Location;
                    if (loc != null)
                    {
                        assetId = loc.AssetId;
                        parentId = loc.ParentId.ToString();
                        nameAndPath = loc.NameAndPath;
                        attrType = loc.AssetType.ToString();
                    }
                    else // attribute
                    {
                        // An attribute is tied to its asset through ParentId, which goes in the
                        // Asset Id column, while the Parent Id column stays empty.
                        var attr = item as AssetAttribute;
                        if (attr != null)
                        {
                            assetId = attr.ParentId;

                            valueKey = attr.Key;
                            valueValue = attr.GetValue();
                        }
                    }

                    // Concatenating GetType gives the full type name, unlike the short Name used
                    // for record-set rows.
                    textWriter.WriteLine(itemId + "\t" + item.GetType() + "\t" + assetId + "\t" + parentId + "\t" + nameAndPath + "\t" + attrType + "\t" + valueKey + "\t" + valueValue);
                }
            }
        }

        /// <summary>
        /// Write data as collection of indexed column data (collection/type id)
        /// </summary>
        /// <param name="textWriter">stream writer</param>
        /// <param name="dataMap">indexed data map</param>
        /// <returns>number of rows of data exported</returns>
        private static int WriteDataMap(StreamWriter textWriter, IDictionary<Guid, IList<NormevexValue>> dataMap)
        {
            // The column order is fixed once from the map's enumeration, so both header lines and
            // every data row follow the same order.
            IList<Guid> ids = new List<Guid>();

            // The first header starts with the number of columns, and each id then adds a block of
            // seven fields.
            string header = dataMap.Count.ToString();
            string secondHeader = string.Empty;
            int maxCount = 0;

            foreach (var item in dataMap)
            {
                Guid id = item.Key;
                IList<NormevexValue> values = item.Value;

                ids.Add(id);

                string typeId = id.ToString();
                // Reference data and events keep their fixed ids in the map but are labelled by
                // name in the second header line and get their own column titles.
                if (item.Key == new Guid("10000000-0000-0000-0000-000000000000"))
                {
                    header += "\tId\tCount\tTime\tManual Value\tFlags\tDescription\t";
                    typeId = "Reference Data";
                }
                else if (item.Key == new Guid("20000000-0000-0000-0000-000000000000"))
                {
                    header += "\tId\tCount\tTime\tColor or Severity\tEvent Type\tDescription\t";
                    typeId = "Events";
                }
                else
                {
                    header += "\tId\tCount\tTime\tValue\tStatus\t\t";
                }

                // The second line gives each block's label and value count under its Id and Count
                // titles.
                secondHeader += "\t" + typeId + "\t" + values.Count + "\t\t\t\t\t";
                if (values.Count > maxCount) maxCount = values.Count;
            }

            textWriter.WriteLine(header);
            textWriter.WriteLine(secondHeader);

            // count starts at 2 for the two header lines and adds one per row; e.g. lists of 3 and
            // 5 values give maxCount 5 and a return value of 7.
            int count = 2;
            // Rows run to the length of the longest list, and shorter lists are padded with empty
            // fields so that later blocks stay aligned.
            for (int i = 0; i < maxCount; i++)
            {
                string row = string.Empty;
                foreach (Guid id in ids)
                {
                    IList<NormevexValue> values = new List<NormevexValue>();

                    // The three tabs leave the block's Id and Count columns empty, so time, value,
                    // status and description fall under their titles; the four-tab padding keeps a
                    // missing row the same width.
                    row += "\t\t\t";
                    // This lookup always succeeds, since ids were taken from this map.
                    if (dataMap.TryGetValue(id, out values))
                    {
                        if (values.Count > i)
                        {
                            string description = "";
                            // Only AssetAttribute descriptions are printed; any other kind leaves
                            // the field empty.
                            if (values[i].Description is AssetAttribute)
                            {
                                var att = values[i].Description as AssetAttribute;
                                description = string.Format("{0} {1}", att.Key, att.GetValue().ToString());
                            }
                            // Times are written to the millisecond with no zone marker; event and
                            // reference times from the .mdat path are converted to UTC before they
                            // reach here.
                            row += (values[i].TimeValue.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + values[i].DataValue + "\t" + values[i].Status + "\t" + description + "\t");
                        }
                        else
                        {
                            row += "\t\t\t\t";
                        }
                    }
                    else
                    {
                        row += "\t\t\t\t";
                    }
                }

                textWriter.WriteLine(row);
                ++count;
            }

            return count;
        }

        /// <summary>
        /// Retrieve data records ot type indexed header, and return indexed column data (collection type id/collection)
        /// </summary>
        /// <param name="fs">file stream</param>
        /// <returns>index column data</returns>
        private static IDictionary<Guid, IList<NormevexValue>> GetIndexedData(FileStream fs)
        {
            // The index headers are read first, then one record group per header in the same
            // order, keyed by the header's Id; fs must already be positioned just after the file
            // or snapshot header. A repeated Id replaces the earlier group.
            IDictionary<Guid, IList<NormevexValue>> indexedData = new Dictionary<Guid, IList<NormevexValue>>();
            var indexedHeaders = fs.ToObjectsWithLength<ProtoIndexedHeader>();

            foreach (var indexHeader in indexedHeaders)
            {
                var records = fs.ToObjectsWithLength();

                indexedData[indexHeader.Id] = GetData(records);
            }

            return indexedData;
        }

        /// <summary>
        /// Retrieve data records and return record data (type/value/status)
        /// </summary>
        /// <param name="records">data records</param>
        /// <returns>record data</returns>
        private static IList<NormevexValue> GetData(IList<Record> records)
        {
            IList<NormevexValue> values = new List<NormevexValue>();

            // Records are converted in order: fast-trend records expand to all their points, and
            // waveform and event records give one value each.
            for (int i = 0; i < records.Count; i++)
            {
                if (records[i] is IFastTrend)
                {
                    values.Append((records[i] as IFastTrend).GetAll());
                }
                else if (records[i] is WaveformData)
                {
                    WaveformData ss = records[i] as WaveformData;
                    // A waveform gives one value: its first timestamp as ticks after
                    // FastTrendData.BaseTime, with InterestingNess as the value.
                    values.Add(new NormevexValue(FastTrendData.BaseTime.AddTicks(ss.TimeStamps[0]), ss.InterestingNess, ss.Status));
                }
                else if (records[i] is EventView)
                {
                    EventView ev = records[i] as EventView;
                    // Here the event code is the value and the direction is the status, unlike the
                    // .mdat path, which uses severity and event code.
                    values.Add(new NormevexValue(ev.TimeStamp, Convert.ToDouble(ev.Event), Convert.ToUInt32(ev.EventDirection)));
                }
                else
                {
                    // Unsupported records are logged and skipped, so the column can hold fewer
                    // values than the record group.
                    Log.AtError("Record type not supported: " + records[i].GetType().Name);
                }
            }

            return values;
        }

        #endregion
    }
}
