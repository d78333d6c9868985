/*
 * Converts a device data file picked by the user into tab-separated text files written next to it,
 * with a .csv extension, as the ExtractData command. The command's handler branches on the file
 * extension: .mdat record streams, .set/.met settings files and header-tagged proto files, which
 * it further splits by interpretation type. Each path turns records into lists of NormevexValue
 * keyed by a Guid, then passes the map to WriteDataMap, which lays the lists out side by side as
 * columns. Large outputs are split into numbered part files after roughly 100,000 values or lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels.Audit
{
    /// <summary>
    /// View model with no loaded state; all of its work runs synchronously inside the ExtractData
    /// command handler.
    /// </summary>
    public class DataFileViewModel : ViewModel
    {
        public ICommand ExtractData { get; set; }

        public DataFileViewModel()
        {
            // CanExecute always returns true, so the command is never disabled; the string
            // parameter is ignored by the handler.
            ExtractData = new DelegateCommand<string>(
                p => true,
                ExecuteExtractData);

            NameId = "DataFile";
        }

        /// <summary>
        /// Nothing is cached between runs, so there is nothing to clear or load.
        /// </summary>
        protected override void ClearData() { }

        protected override void LoadData() { }

        private void ExecuteExtractData(string notUsed)
        {
            var srcFN = UI.ShowOpenDialog(@"CMSSD Data File (*.cmdc, *.cmds, *.mdat, *.evnt) |*.cmdc;*.cmds;*.mdat;*.evnt", "Data File Extractor", true);

            // Returns without doing anything when the dialog gives back no path.
            if (!srcFN.IsNotNullOrEmpty()) return;

            // Used only by the Indexed and ObjectList branches, which write a single file. For
            // example, run.cmds in a folder becomes run.csv in that folder.
            var targetFileName = Path.Combine(Path.GetDirectoryName(srcFN), Path.GetFileNameWithoutExtension(srcFN) + ".csv");

            using (var fs = File.OpenRead(srcFN))
            {
                // Maps a column key to its values. Record Ids are used as keys, plus two fixed
                // sentinel Guids that WriteDataMap recognises as Reference Data and Events, and
                // Guid.Empty for the waveform summary column.
                IDictionary<Guid, IList<NormevexValue>> dataMap = new Dictionary<Guid, IList<NormevexValue>>();

                // The extension check is case-insensitive because the path is lowercased first.
                if (srcFN.ToLower().EndsWith(".mdat"))
                {
                    // Convert Proto file to csv
                    MetFile ds = new MetFile(MetFileType.Cms);
                    // Records are read from the stream returned by Validate with the Cms type, not
                    // from fs directly.
                    Stream mdat = ds.Validate(fs);
                    IList<Record> records = mdat.ToObjects<Record>();
                    // Number of values gathered since the last part file was written; it is
                    // compared against the split threshold below.
                    int count = 0;
                    int currentFileNumber = 0;
                    string fileName = string.Empty;
                    foreach (Record rcd in records)
                    {
                        IList<NormevexValue> mtList = new List<NormevexValue>();
                        Guid recordId = rcd.Id;
                        // All reference records share one column and all event records share
                        // another, rather than each getting a column of their own Id.
                        if (rcd is ReferenceData)
                            recordId = new Guid("10000000-0000-0000-0000-000000000000");
                        else if (rcd is CmsEventRecordView || rcd is EventView)
                            recordId = new Guid("20000000-0000-0000-0000-000000000000");

                        // Creates and registers the column list the first time a key is seen, so
                        // later records with the same key add to the same list.
                        if (!dataMap.TryGetValue(recordId, out mtList))
                        {
                            mtList = new List<NormevexValue>();
                            dataMap[recordId] = mtList;
                        }

                        if (rcd is WaveformData) // WaveformData also is a IFastTrend so leave it ahead of it
                        {
                            // Guid.Empty collects one summary point per waveform: the first
                            // sample's timestamp, converted with FromFirmwareTime, together with
                            // the waveform's InterestingNess and Status.
                            IList<NormevexValue> waveFTList = new List<NormevexValue>();
                            if (!dataMap.TryGetValue(Guid.Empty, out waveFTList))
                            {
                                waveFTList = new List<NormevexValue>();
                                dataMap[Guid.Empty] = waveFTList;
                            }

                            IList<NormevexValue> values = ((rcd as WaveformData).ToNormevexValues());
                            // The split threshold counts individual values, so one large waveform
                            // can push count far past 100,000 in one step.
                            count = count + values.Count;
                            mtList.Append(values);
                            waveFTList.Append(new NormevexValue(FastTrendData.FromFirmwareTime((rcd as WaveformData).TimeStamps[0]), (rcd as WaveformData).InterestingNess, (rcd as WaveformData).Status));
                        }
                        else if (rcd is IFastTrend)
                        {
                            IEnumerable<NormevexValue> values = (rcd as IFastTrend).GetAll();
                            count = count + values.Count();
                            mtList.Append(values);
                        }
                        else if (rcd is EventView)
                        {
                            // Event and reference records each add one to count.
                            count++;
                            EventView eventView = rcd as EventView;
                            // Value column holds Severity and the Status column holds the Event
                            // code; the Channel is written as "Channel: " plus its text in the
                            // Description column.
                            mtList.Append(new NormevexValue(eventView.TimeStamp.ToUniversalTime(),
                                                          Convert.ToDouble(eventView.Severity),
                                                          Convert.ToUInt32(eventView.Event))
                            {
                                Description = new AssetAttribute
                                {
                                    Key = "Channel: ",
                                    StringValue = eventView.Channel
                                }
                            });
                        }
                        else if (rcd is ReferenceData)
                        {
                            count++;
                            ReferenceData refData = rcd as ReferenceData;
                            // The Value column is ManualReferenceValue only when IsManual is set,
                            // otherwise 0; Flags goes in the Status column.
                            mtList.Append(new NormevexValue(refData.DynamicTimestamp.ToUniversalTime(),
                                                          refData.IsManual ? refData.ManualReferenceValue : 0,
                                                          Convert.ToUInt32(refData.Flags))
                            {
                                Description = new AssetAttribute
                                {
                                    Key = "Name: ",
                                    StringValue = refData.Name
                                }
                            });
                        }
                        else if (rcd is CmsEventRecordView)
                        {
                            count++;
                            CmsEventRecordView evtRec = rcd as CmsEventRecordView;
                            // EventType and EventColor are looked up by key among the record's
                            // attributes. When a key is absent its default is used: 0 for the
                            // type, "0" for the colour.
                            int evType = 0;
                            AssetAttribute evTypeAt =
                                evtRec.Attributes.FirstOrDefault(att => att.Key == "EventType");
                            if (evTypeAt.IsNotNull())
                            {
                                evType = evTypeAt.IntValue;
                            }
                            string evSev = "0";
                            AssetAttribute evSevAt =
                                evtRec.Attributes.FirstOrDefault(att => att.Key == "EventColor");
                            if (evSevAt.IsNotNull())
                            {
                                evSev = evSevAt.StringValue;
                            }
                            string attrInfo = string.Empty;
                            // Concatenates every attribute, including EventType and EventColor, as
                            // " Key: Value" pairs into one Description string.
                            foreach (AssetAttribute eventRecordViewAttribute in evtRec.Attributes)
                            {
                                attrInfo += string.Format(" {0}: {1}", eventRecordViewAttribute.Key,
                                                          eventRecordViewAttribute.GetValue());
                            }

                            mtList.Append(new NormevexValue(evtRec.Event.CursorTime.ToUniversalTime(),
                                                          Convert.ToDouble(evSev), Convert.ToUInt32(evType))
                            {
                                Description = new AssetAttribute
                                {
                                    Key = "Info: ",
                                    StringValue = attrInfo
                                }
                            });
                        }
                        // Once more than 100,000 values are buffered, the map is written to the
                        // next numbered part and emptied. A record arriving after that starts a
                        // fresh map, so each part lists only the keys seen since the previous
                        // flush.
                        if (count > 100000)
                        {
                            // The post-increment names this part with the current number and
                            // advances it. For example, parts from run.mdat are run_000.csv,
                            // run_001.csv and so on.
                            fileName = Path.Combine(Path.GetDirectoryName(srcFN), Path.GetFileNameWithoutExtension(srcFN) + string.Format("_{0:000}", currentFileNumber++) + ".csv");

                            using (var textWriter = new StreamWriter(fileName, false, Encoding.Unicode))
                            {
                                textWriter.WriteLine("CMS File");
                                WriteDataMap(textWriter, dataMap);
                            }
                            dataMap.Clear();
                            count = 0;
                        }
                    }
                    // Write remaining Data
                    fileName = Path.Combine(Path.GetDirectoryName(srcFN), Path.GetFileNameWithoutExtension(srcFN) + string.Format("_{0:000}", currentFileNumber) + ".csv");

                    using (var textWriter = new StreamWriter(fileName, false, Encoding.Unicode))
                    {
                        textWriter.WriteLine("CMS File");
                        WriteDataMap(textWriter, dataMap);
                    }
                    dataMap.Clear();
                    count = 0;
                }
                else if (srcFN.ToLower().EndsWith(".set") || srcFN.ToLower().EndsWith(".met"))
                {
                    // Settings files take a separate path that writes one row per record instead
                    // of value columns.
                    ExtractConfigFile(srcFN, fs);
                }
                else
                {
                    //We need header info to figure out how to interpret rest of data
                    var header = ProtoFileHeader.FromStream(fs);
                    // FromStream has already consumed the file header, so the reads below start
                    // right after it.
                    if (header.InterpretationType == FileInterpretationType.Indexed)
                    {
                        //File is simply the indexed data with no snapshot header information.
                        using (var textWriter = new StreamWriter(targetFileName, false, Encoding.Unicode))
                        {
                            textWriter.WriteLine("Interpretation Type");
                            textWriter.WriteLine(header.InterpretationType);

                            // The whole file body is read as one set of indexed sections.
                            dataMap = GetIndexedData(fs);

                            WriteDataMap(textWriter, dataMap);
                        }
                    }
                    else if (header.InterpretationType == FileInterpretationType.ObjectList)
                    {
                        // ObjectList files produce one row per record: Id, short type name,
                        // DisplayName and PrettyPrint text.
                        var lst = fs.ToObjects<Record>();
                        using (var textWriter = new StreamWriter(targetFileName, false, Encoding.Unicode))
                        {
                            textWriter.WriteLine("Interpretation Type");
                            textWriter.WriteLine(header.InterpretationType);
                            textWriter.WriteLine("Id\tType\tName\tDetails");
                            foreach (Record rec in lst)
                            {
                                textWriter.WriteLine(rec.Id.ToString() + "\t" + rec.GetType().Name + "\t" + rec.DisplayName + "\t" +
                                 rec.PrettyPrint());
                            }
                        }
                    }
                    else if (header.InterpretationType == FileInterpretationType.LargeObjectFileList)
                    {
                        // The large-file header supplies DataLength and Count. Count, the number
                        // of snapshots, bounds the loops below.
                        ProtoLargeFileHeader layrHeader = Normevex.Core.Domain.DataRecords.ProtoLargeFileHeader.FromStream(fs);

                        // snapshotNumber names the part files. totalSnapshots persists across
                        // parts, so snapshot numbering continues from file to file.
                        int snapshotNumber = 0;
                        int totalSnapshots = 0;
                        bool exitFlag = false;

                        // Each pass writes one part file that starts with the same interpretation
                        // type and large-file header lines. The loop continues until every
                        // snapshot has been read or an exception stops processing.
                        do
                        {
                            string fileName = Path.Combine(Path.GetDirectoryName(srcFN), Path.GetFileNameWithoutExtension(srcFN) + string.Format("_{0:000}", snapshotNumber++) + ".csv");

                            using (StreamWriter textWriter = new StreamWriter(fileName, false, Encoding.Unicode))
                            {
                                textWriter.WriteLine("Interpretation Type");
                                textWriter.WriteLine(header.InterpretationType);
                                textWriter.WriteLine("File Length\tSnapshot Count");
                                textWriter.WriteLine(layrHeader.DataLength + "\t" + layrHeader.Count);

                                // Write up to 100,000 lines to the output file
                                long lineCnt = 0;

                                Int64 fsPos = fs.Position;

                                while (totalSnapshots < layrHeader.Count)
                                {
                                    try
                                    {
                                        // Records where this snapshot began so the failure log can
                                        // report its offset.
                                        fsPos = fs.Position;

                                        // Get header
                                        Normevex.Core.Domain.DataRecords.ProtoSnapshotHeader snapshotHeader = Normevex.Core.Domain.DataRecords.ProtoSnapshotHeader.FromStream(fs);
                                        // Counted before the CRC check, so a corrupt snapshot
                                        // keeps its 1-based number in the log and still counts
                                        // toward layrHeader.Count.
                                        totalSnapshots++;

                                        // Validate CRC
                                        if (snapshotHeader.CheckCRC(fs))
                                        {
                                            textWriter.WriteLine("Snapshot #\tSnapshot Length\tStart Time\tEnd Time");
                                            textWriter.WriteLine(totalSnapshots + "\t" + snapshotHeader.Length + "\t" + snapshotHeader.StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + snapshotHeader.EndTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));                                            

                                            // Each snapshot's indexed sections replace the
                                            // previous map, so a snapshot's columns never mix with
                                            // another's.
                                            dataMap = GetIndexedData(fs);
                                            lineCnt += WriteDataMap(textWriter, dataMap);
                                            // The limit is checked only after a whole snapshot has
                                            // been written, so a part can exceed 100,000 lines by
                                            // up to one snapshot's output.
                                            if (lineCnt > 100000)
                                                break;  // Write out a maximum of 100,000 lines in each file.
                                        }
                                        else
                                        {
                                            // If CRC fails, skip past this snapshot header
                                            Log.AtError("EED::Snapshot #" + totalSnapshots + " is corrupt in " + srcFN, "", "");
                                            break;
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        // Any read or parse failure ends the whole extraction.
                                        // exitFlag stops the outer loop after the current part
                                        // file is closed.
                                        ex.Log("Failed to process snapshot # " + totalSnapshots + " in file: " + srcFN + " position: " + fsPos + " length: " + fs.Length);
                                        exitFlag = true;
                                        break;
                                    }
                                }
                            // Ends the outer loop once all announced snapshots have been consumed.
                            if (totalSnapshots >= layrHeader.Count)
                                exitFlag = true;
                            }
                        } while (!exitFlag);
                    }
                }
            }
        }

        private void ExtractConfigFile(string sourceFilePath, FileStream fs)
        {
            // Convert Proto file to csv
            MetFile file = new MetFile(MetFileType.Settings);
            // Records come from the stream returned by Validate with the Settings type.
            Stream settingsFile = file.Validate(fs);
            IList<Record> records = settingsFile.ToObjects<Record>();
            // Output goes to the source's base name with .csv in the same folder, for example
            // site.set becomes site.csv.
            string fileName = Path.Combine(Path.GetDirectoryName(sourceFilePath),
                                           Path.GetFileNameWithoutExtension(sourceFilePath) + ".csv");
            using (var textWriter = new StreamWriter(fileName, false, Encoding.Unicode))
            {
                textWriter.WriteLine("CMS Configuration File");
                // Each record fills one row of eight tab-separated columns, matching this header.
                textWriter.WriteLine("Id\tType\tAsset Id\tParent Id\tName and Path\tLoc Type\tAttribute Key\tAttribute Value");
                foreach (Record rcd in records)
                {
                    Guid id = rcd.Id;
                    Guid assetId = Guid.Empty;
                    string parentId = string.Empty;
                    string nameandpath = string.Empty;
                    string locType = string.Empty;
                    string key = string.Empty;
                    // Fields not set by the record's type stay empty. A null value concatenates as
                    // an empty string.
                    object value = null;
                    // Only Location and AssetAttribute records fill the detail columns; any other
                    // record prints just its Id, type and an empty asset Id.
                    if (rcd is Location)
                    {
                        assetId = (rcd as Location).AssetId;
                        Guid gParentId = (rcd as Location).ParentId;
                        parentId = gParentId.ToString();
                        nameandpath = (rcd as Location).NameAndPath;
                        locType = (rcd as Location).AssetType.ToString();
                    }
                    else if (rcd is AssetAttribute)
                    {
                        // For an attribute, the Asset Id column holds the attribute's ParentId.
                        assetId = (rcd as AssetAttribute).ParentId;
                        key = (rcd as AssetAttribute).Key;
                        value = (rcd as AssetAttribute).GetValue();
                    }
                    // rcd.GetType() prints the full type name, unlike the short Name used by the
                    // ObjectList output.
                    textWriter.WriteLine(id + "\t" + rcd.GetType() + "\t" + assetId + "\t" + parentId + "\t" +
                                         nameandpath + "\t" + locType + "\t" + key + "\t" + value);
                }
            }
        }

        /// <summary>
        /// Writes Multiple normevex values , across different ids into the textWriter
        /// </summary>
        /// <returns>total number of lines written</returns>
        private static int WriteDataMap(StreamWriter textWriter, IDictionary<Guid, IList<NormevexValue>> dataMap)
        {
            int dataLength = 0;
            // Remembers the dictionary's enumeration order so data rows use the same column order
            // as the header rows.
            IList<Guid> orderedGuids = new List<Guid>();
            // gather ordered keys and write headers simultaneously
            string headerData = dataMap.Count.ToString();
            string detailsData = string.Empty;
            int maxNumbValues = 0;
            foreach (KeyValuePair<Guid, IList<NormevexValue>> kvp in dataMap)
            {
                Guid guid = kvp.Key;
                IList<NormevexValue> mxVals = kvp.Value;
                orderedGuids.Add(guid);
                string guidString = guid.ToString();
                if (kvp.Key == new Guid("10000000-0000-0000-0000-000000000000"))
                {
                    headerData += "\tId\tCount\tTime\tManual Value\tFlags\tDescription\t";
                    guidString = "Reference Data";

                }
                else if (kvp.Key == new Guid("20000000-0000-0000-0000-000000000000"))
                {
                    headerData += "\tId\tCount\tTime\tColor or Severity\tEvent Type\tDescription\t";
                    guidString = "Events";
                }
                else
                {
                    // Every key takes seven tab-separated cells in each row: the header block, the
                    // details block and every data block. This keeps the columns aligned.
                    headerData += "\tId\tCount\tTime\tValue\tStatus\t\t";

                }
                // The details row gives each column's display name, the Guid or a sentinel label,
                // and its value count.
                detailsData += "\t" + guidString + "\t" + mxVals.Count + "\t\t\t\t\t";
                if (mxVals.Count > maxNumbValues)
                    maxNumbValues = mxVals.Count;
            }

            textWriter.WriteLine(headerData);
            textWriter.WriteLine(detailsData);


            // Counts the header and details rows written above; each data row adds one more.
            dataLength = 2;
            // Now write data
            string dataLn = string.Empty;
            // Writes as many rows as the longest list has values. For example, keys with 3 and 5
            // values give 5 data rows and a return value of 7.
            for (int i = 0; i < maxNumbValues; i++)
            {
                dataLn = string.Empty;
                // use ordered ids
                foreach (Guid guid in orderedGuids)
                {
                    IList<NormevexValue> mxVals = new List<NormevexValue>();
                    // Three leading tabs line up under the Id and Count cells of the header block.
                    // Time, value, status and description fill the remaining four cells.
                    dataLn += "\t\t\t";
                    if (dataMap.TryGetValue(guid, out mxVals))
                    {
                        //write the normevex value
                        if (mxVals.Count > i)
                        {
                            string extraInfo = "";
                            if (mxVals[i].Description is AssetAttribute)
                            {
                                AssetAttribute assetAttr = mxVals[i].Description as AssetAttribute;
                                // The Description prints as its Key followed by its value. For
                                // example, "Channel: " with value 2 gives "Channel:  2".
                                extraInfo = string.Format("{0} {1}", assetAttr.Key, assetAttr.GetValue().ToString());
                            }
                            dataLn += mxVals[i].TimeValue.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + mxVals[i].DataValue + "\t" + mxVals[i].Status + "\t" + extraInfo + "\t";
                        }
                        else
                        {
                            // Shorter lists are padded with empty cells so the later columns stay
                            // aligned.
                            dataLn += "\t\t\t\t";
                        }
                    }
                    else
                    {
                        dataLn += "\t\t\t\t";
                    }
                }
                textWriter.WriteLine(dataLn);
                dataLength++;
            }
            return dataLength;
        }

        private static IDictionary<Guid, IList<NormevexValue>> GetIndexedData(FileStream fs)
        {
            IDictionary<Guid, IList<NormevexValue>> dataMap = new Dictionary<Guid, IList<NormevexValue>>();
            // The section headers come first as one length-prefixed list. After them comes one
            // length-prefixed record list per header, in the same order.
            IList<ProtoIndexedHeader> sectionHeaders = fs.ToObjectsWithLength<ProtoIndexedHeader>();
            Int64 crcStart = fs.Position;

            foreach (ProtoIndexedHeader sectionHeader in sectionHeaders)
            {
                var recordArray = fs.ToObjectsWithLength<Record>();

                // Each section's values are stored under its header Id. A repeated Id replaces the
                // earlier section's values.
                dataMap[sectionHeader.Id] = GetData(recordArray);
            }
            // Returns an empty map when there are no section headers.
            return dataMap;
        }

        private static IList<NormevexValue> GetData(IList<Record> records)
        {
            IList<NormevexValue> data = new List<NormevexValue>();

            for (int i = 0; i < records.Count; i++)
            {
                // Records matching IFastTrend contribute every value they hold.
                if (records[i] is IFastTrend)
                    data.Append((records[i] as IFastTrend).GetAll());
                else if (records[i] is WaveformData)
                {
                    WaveformData waveData = records[i] as WaveformData;
                    // Here the first timestamp is added as ticks to FastTrendData.BaseTime, unlike
                    // the FromFirmwareTime conversion in the .mdat path.
                    data.Add(new NormevexValue(FastTrendData.BaseTime.AddTicks(waveData.TimeStamps[0]), waveData.InterestingNess, waveData.Status));
                }
                else if (records[i] is EventView)
                {
                    EventView evtView = records[i] as EventView;
                    // In indexed data, the Value column holds the Event code and the Status column
                    // holds EventDirection. The timestamp is used without UTC conversion.
                    data.Add(new NormevexValue(evtView.TimeStamp,
                                             Convert.ToDouble(evtView.Event), 
                                             Convert.ToUInt32(evtView.EventDirection)));
                }
                else
                    Log.AtError("Record type not supported: " + records[i].GetType().Name, "", "");
            }
            return data;
        }
    }
}
