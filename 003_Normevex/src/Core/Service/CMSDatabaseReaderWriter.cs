/*
 * Reads and writes header-prefixed data files whose body layout is chosen by
 * FileInterpretationType: Indexed, RecordSet, Stream or IndexedCompressed. Writers build the whole
 * image in a MemoryStream and copy it to disk through a caching-bypassing handle in whole 512-byte
 * units, which leaves zero padding after the data unless WriteInnerStreamFile trims it. An
 * IndexedCompressed file is first created and preallocated by CreateCompressedFile with an empty
 * large header. AppendFile then adds one snapshot per call, updates the snapshot count and data
 * length, and reports when the preallocated space is nearly used. Readers walk the snapshot
 * headers, pick snapshots by time range and stop at the first CRC failure. The writers and the
 * config reader lock on the interned lower-cased path, so in-process access to one file is
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf.Meta;

namespace Normevex.Core.Service
{
    /// <summary>
    /// Class to read and write CMS historical database files.
    /// </summary>
    public class CMSDatabaseReaderWriter
    {
        #region Constants

        /// <summary>
        /// Constant to set maximum buffer size used to copy files.
        /// </summary>
        private const int CopyBufferSize = 512;

        /// <summary>
        /// Constant to set maximum buffer size multiplier.
        /// </summary>
        private const int MaxBufferSizeMultiplier = 512;

        /// <summary> 
        /// File flag to set bypassing windows caching.
        /// </summary> 
        private const FileOptions FileFlagNoBuffering = (FileOptions)unchecked((int)0xA0000000);

        #endregion Constants

        #region Write File

        /// <summary>
        /// Method to set record set to file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="interpretationType">File interpretation type.</param>
        /// <param name="recordSet">Record set to copy to file.</param>
        /// <param name="notification">Notification method of whole new file.</param>
        public static void WriteFile(string fileName, FileInterpretationType interpretationType,
            IList<Record> recordSet, Action<string> notification)
        {
            // The header holds only the interpretation type, and the body that follows depends on
            // it; for any type other than Indexed or RecordSet this overload writes a header with
            // no body.
            ProtoFileHeader header = new ProtoFileHeader { InterpretationType = interpretationType };
            // The whole file image is built in memory first, so the disk write can be done in one
            // pass of padded 512-byte units.
            using(MemoryStream newFileStream = new MemoryStream())
            {
                //write header
                header.ToStream(newFileStream);

                //record set
                if(interpretationType == FileInterpretationType.Indexed)
                {
                    // The Indexed body is a length-prefixed index of id and length entries,
                    // followed by one length-prefixed group of records per distinct id. The
                    // returned stream sits at its end, so Position must be reset or CopyTo would
                    // copy nothing.
                    Stream recordStream = GetIndexedFileStream(recordSet);
                    recordStream.Position = 0;
                    recordStream.CopyTo(newFileStream);
                }
                else if(interpretationType == FileInterpretationType.RecordSet)
                {
                    // The RecordSet body is the serialized record set itself;
                    // GetRecordsetFileRecords depends on the zero padding that WriteFileInner
                    // leaves after it.
                    Stream dataStream = GetRecordsetFileStream(recordSet);
                    dataStream.Position = 0;
                    dataStream.CopyTo(newFileStream);
                }

                // Header and body are passed together, so padding is added only once, after the
                // body.
                WriteFileInner(fileName, newFileStream);

                // The callback gets the same path and runs only after WriteFileInner has closed
                // the file and released its lock.
                if(notification.IsNotNull())
                    notification(fileName);
            }
        }

        /// <summary>
        /// Writes the image in whole 512-byte units and, unlike WriteInnerStreamFile, keeps the
        /// zero padding in the file. Example: a 1000-byte image goes out as one 1024-byte buffer
        /// holding 1000 data bytes and 24 zeros.
        /// </summary>
        private static void WriteFileInner(string fileName, MemoryStream dataStream)
        {
            // Interning makes equal strings the same object, so every method here that locks on
            // the interned lower-cased path serializes in-process access to one file regardless of
            // letter case.
            lock(string.Intern(fileName.ToLower()))
            {
                // Each write through this caching-bypassing handle is a whole multiple of
                // CopyBufferSize, which is why every size below is rounded up to 512.
                using(FileStream writer = File.Create(fileName, CopyBufferSize, FileFlagNoBuffering))
                {
                    // Rounds up to the next 512 multiple strictly above the length: 1000 gives
                    // 1024, and an exact 1024 gives 1536. The file therefore always ends with at
                    // least one zero byte.
                    int randomFileSize = ((Convert.ToInt32(dataStream.Length) / 512) + 1) * 512;
                    writer.SetLength(randomFileSize);
                    writer.Position = 0;
                    // Full 256 KiB chunks (128 × 2048 bytes) are copied as long as at least that
                    // much remains.
                    int bufferSize = 128 * 2048;
                    byte[] buffer = new byte[bufferSize];
                    dataStream.Position = 0;
                    while(dataStream.Position < dataStream.Length)
                    {
                        // The final partial chunk gets a new buffer sized to the remainder,
                        // rounded up the same way, so the last write is still a 512 multiple
                        // ending in zeros. Example: 300,000 bytes leave 37,856 after one full
                        // chunk, so the last write is 37,888 bytes and the total of 300,032
                        // matches the length set above.
                        if((dataStream.Length - dataStream.Position) < bufferSize)
                        {
                            bufferSize = ((Convert.ToInt32(dataStream.Length - dataStream.Position) / CopyBufferSize) + 1) * CopyBufferSize;
                            buffer = new byte[bufferSize];
                            for(int i = Convert.ToInt32(dataStream.Length - dataStream.Position); i < bufferSize; i++)
                                buffer[i] = 0;
                        }

                        // MemoryStream.Read copies whatever is left even when asked for more, so
                        // after the last read Position equals Length and the loop ends, while the
                        // write still sends the whole padded buffer.
                        dataStream.Read(buffer, 0, bufferSize);
                        writer.Write(buffer, 0, bufferSize);
                    }
                }
            }
        }

        /// <summary>
        /// Method to set record set to file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="interpretationType">File interpretation type.</param>
        /// <param name="infoStream">File contents.</param>
        /// <param name="notification">Notification method of whole new file.</param>
        public static void WriteFile(string fileName, FileInterpretationType interpretationType,
            Stream infoStream, Action<string> notification)
        {
            // Only a Stream-type file gets a body here; any other type produces a file that holds
            // just the header.
            ProtoFileHeader header = new ProtoFileHeader { InterpretationType = interpretationType };
            using(MemoryStream newFileStream = new MemoryStream())
            {
                //write header
                header.ToStream(newFileStream);

                //stream data
                if(interpretationType == FileInterpretationType.Stream)
                {
                    // GetStreamFile copies infoStream from its current position to its end, so a
                    // caller wanting all of it must rewind it first. The copy comes back at its
                    // end, which is why Position is reset before the append.
                    Stream dataStream = GetStreamFile(infoStream);
                    dataStream.Position = 0;
                    dataStream.CopyTo(newFileStream);
                }

                // Unlike WriteFileInner, this writer trims the padding afterwards, so
                // GetFileStream later returns exactly the stored bytes.
                WriteInnerStreamFile(fileName, newFileStream);

                if(notification.IsNotNull())
                    notification(fileName);
            }
        }

        /// <summary>
        /// Method to write stream file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="dataStream">Data to write to file.</param>
        public static void WriteInnerStreamFile(string fileName, MemoryStream dataStream)
        {
            // This is the same per-path lock used by WriteFileInner and AppendFile, and the trim
            // that follows the padded write also runs inside it.
            lock (string.Intern(fileName.ToLower()))
            {
                using (FileStream writer = File.Create(fileName, CopyBufferSize, FileFlagNoBuffering))
                {
                    // Same round-up as above: the file is sized to the next 512-byte multiple past
                    // the data while the unbuffered handle writes.
                    int randomFileSize = ((Convert.ToInt32(dataStream.Length) / CopyBufferSize) + 1) * CopyBufferSize;
                    writer.SetLength(randomFileSize);
                    writer.Position = 0;
                    // One 512-byte buffer is reused for every chunk.
                    byte[] buffer = new byte[CopyBufferSize];
                    dataStream.Position = 0;
                    while (dataStream.Position < dataStream.Length)
                    {
                        // Because the buffer is reused, it is zeroed before the last partial
                        // chunk; otherwise bytes left from the previous chunk would follow the
                        // data into the file. Example: 1100 bytes go out as 512, then 512, then 76
                        // data bytes and 436 zeros.
                        if ((dataStream.Length - dataStream.Position) < CopyBufferSize)
                        {
                            for (int i = 0; i < CopyBufferSize; i++)
                                buffer[i] = 0;
                        }

                        dataStream.Read(buffer, 0, CopyBufferSize);
                        writer.Write(buffer, 0, CopyBufferSize);
                    }
                }
                // The header keeps no body length and a reader takes the body to the file's end,
                // so the zero padding is cut off through a buffered handle, which may end the
                // file anywhere.
                using (FileStream trimmer = new FileStream(fileName, FileMode.Open, FileAccess.Write))
                    trimmer.SetLength(dataStream.Length);
            }
        }

        /// <summary>
        /// Method to append large data file.
        /// </summary>
        /// <param name="fileName">File name to override.</param>
        /// <param name="recordSet">Record set to write to file.</param>
        /// <param name="dataRange">Data time range of the record set.</param>
        /// <param name="notification">Notification method of whole new file.</param>
        /// <returns>Append file info.</returns>
        public static LastFileMetadata AppendFile(string fileName, IList<Record> recordSet, 
            Range<DateTime> dataRange, Action<string> notification)
        {
            // When recordSet is empty this default value is returned and the file is never opened.
            LastFileMetadata result = new LastFileMetadata();
            // The lock covers reading the headers, rewriting them and appending, so two in-process
            // appends to one file cannot both start from the same Count and DataLength.
            lock (string.Intern(fileName.ToLower()))
            {
                using (MemoryStream newFileStream = new MemoryStream())
                {
                    if (recordSet.Any())
                    {
                        // FileShare.Read lets readers keep the file open during the append. The
                        // handle is buffered, so the snapshot can be written at any length without
                        // padding.
                        using (FileStream writer = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                        {
                            ProtoFileHeader header;
                            try
                            {
                                // A header that fails to parse is reported as a
                                // FileCorruptionException that carries the path and wraps the
                                // original exception.
                                header = ProtoFileHeader.FromStream(writer);
                            }
                            catch (Exception e)
                            {
                                throw new FileCorruptionException(e) { FileName = fileName };
                            }

                            long newSnapshotLength = 0;
                            // Only IndexedCompressed files get snapshot bytes; for any other type
                            // newSnapshotLength stays 0 and newFileStream stays empty.
                            if (header.InterpretationType == FileInterpretationType.IndexedCompressed)
                            {
                                // A snapshot is a snapshot header holding the time range, body
                                // length and CRC, followed by the indexed body. The stream comes
                                // back at its end and is rewound before copying.
                                Stream recordStream = GetSnapshotFileStream(recordSet);
                                recordStream.Position = 0;
                                recordStream.CopyTo(newFileStream);

                                newSnapshotLength = recordStream.Length;
                            }

                            // Saves where the large header starts, right after the file header, so
                            // it can be rewritten in place below.
                            long headerOffset = writer.Position;

                            ProtoLargeFileHeader largeHeader;
                            try
                            {
                                largeHeader = ProtoLargeFileHeader.FromStream(writer);
                            }
                            catch (Exception e)
                            {
                                throw new FileCorruptionException(e) { FileName = fileName };
                            }

                            largeHeader.Count += 1;

                            long oldSnapshotsLength = largeHeader.DataLength;
                            largeHeader.DataLength += newSnapshotLength;

                            // This is the average snapshot size including the new one, computed
                            // from the just-incremented Count. Example: a DataLength of 3000 over
                            // three snapshots gives 1000.
                            long averageSnapshotLength = Convert.ToInt64(largeHeader.DataLength / largeHeader.Count);

                            // CreateNew tells the caller that the preallocated space is nearly
                            // used: it turns true once the stored data is within one average
                            // snapshot of the file length. Example: a 10,000-byte file holding
                            // 9,200 bytes of data with a 1,000-byte average gives 9,200 >= 9,000,
                            // so true. The current snapshot is appended either way.
                            bool createNew = (largeHeader.DataLength >= (writer.Length - averageSnapshotLength));

                            // The returned metadata carries the path and the caller's dataRange,
                            // not a range computed from the records.
                            result = new LastFileMetadata(fileName, dataRange.Start, dataRange.End) { CreateNew = createNew };

                            // The updated Count and DataLength are written over the old header, so
                            // the new header must serialize to the same byte length as the old
                            // one, or the snapshot area located next would shift.
                            writer.Position = headerOffset;
                            largeHeader.ToStream(writer);

                            // Snapshots are packed right after the large header, so skipping
                            // oldSnapshotsLength bytes lands on the first unused byte. The new
                            // snapshot overwrites the zeros there, or extends the file once the
                            // preallocated area is full.
                            writer.Position += oldSnapshotsLength;

                            // Copies in 256 KiB chunks and cuts the last chunk to the exact
                            // remainder, so nothing past the snapshot is written.
                            int bufferSize = 128 * 2048;
                            byte[] buffer = new byte[bufferSize];
                            newFileStream.Position = 0;
                            while (newFileStream.Position < newFileStream.Length)
                            {
                                if ((newFileStream.Length - newFileStream.Position) < bufferSize)
                                    bufferSize = Convert.ToInt32(newFileStream.Length - newFileStream.Position);

                                newFileStream.Read(buffer, 0, bufferSize);
                                writer.Write(buffer, 0, bufferSize);
                            }
                        }
                    }
                }

                // The notification fires even when the record set was empty and nothing was
                // written.
                if (notification.IsNotNull())
                    notification(fileName);
            }

            return result;
        }

        #endregion Write File

        #region Create File

        /// <summary>
        /// Gets the folder corresponding to the crash file type.
        /// </summary>
        /// <param name="fileType">file type</param>
        /// <returns>crash folder name</returns>
        protected static string GetDataFileTypeFolder(CrashFileTypes fileType)
        {
            // WaveformFastTrend files share the Waveform folder; every other type maps to its own
            // folder.
            string result = MediaBase.GetFileTypeFolder(fileType);
            if (fileType == CrashFileTypes.WaveformFastTrend)
                result = MediaBase.GetFileTypeFolder(CrashFileTypes.Waveform);

            return result;
        }

        /// <summary>
        /// Method to create compressed file.
        /// </summary>
        /// <param name="databaseName">Database name.</param>
        /// <param name="fileType">Crash file type.</param>
        /// <param name="interpretationType">File interpretation type.</param>
        /// <param name="timestamp">Data timestamp.</param>
        /// <param name="description">File desctription.</param>
        /// <param name="fileSize">Preallocated file size.</param>
        /// <param name="fileTimeHelper">File time helper.</param>
        /// <returns>File name.</returns>
        public static string CreateCompressedFile(string databaseName, CrashFileTypes fileType, FileInterpretationType interpretationType,
            DateTime timestamp, string description, long fileSize, IFileTimeHelper fileTimeHelper)
        {
            // The base folder comes from the database name, and the relative path built below is
            // combined with it.
            string baseFolder = CMSHistoricalDatabaseReader.GetBaseFolder(databaseName);

            IFileTimeId fileTimeId = fileTimeHelper.GetFileTime(timestamp);

            // The name prefix keeps the actual file type even when the folder is shared, so
            // fast-trend and waveform files in one folder can still be told apart.
            string fileTypeIndicator = MediaBase.GetFileTypeFolder(fileType);
            string dataFileTypeFolder = GetDataFileTypeFolder(fileType);

            // The timestamp is formatted to the second as dotted year, month, day, hour, minute
            // and second. Two files for the same type, description and second therefore get the
            // same name, which the suffix loop below resolves.
            string fileName = fileTypeIndicator + "_" + timestamp.ToString("yyyy.MM.dd.HH.mm.ss");
            string newSubPath = Path.Combine(dataFileTypeFolder, description);

            string relativeFileName = MediaBase.GetProtoFileName(new List<IFileTimeId> { fileTimeId },
                newSubPath, fileName, MediaBase.CrashFolderCompressedDataExtension, true);
            string newFileName = Path.Combine(baseFolder, relativeFileName);

            // The target folder is created on demand before the existence check and File.Create.
            string folderName = Path.GetDirectoryName(newFileName);
            if (!Directory.Exists(folderName))
                Directory.CreateDirectory(folderName);

            // On a name clash, a counter suffix starting at 0 is added to the base name, giving
            // name_0.ext, name_1.ext and so on without stacking suffixes, until a free name is
            // found.
            int fileCounter = 0;
            string ext = Path.GetExtension(newFileName);
            string nameOnly = Path.GetFileNameWithoutExtension(newFileName);
            while (File.Exists(newFileName))
                newFileName = Path.Combine(folderName, 
                    string.Format("{0}_{1}{2}", nameOnly, fileCounter++, ext));

            // This lock is taken on the final, possibly suffixed, path.
            lock (string.Intern(newFileName.ToLower()))
            {
                using (MemoryStream newFileStream = new MemoryStream())
                {
                    // The file is preallocated to fileSize, and AppendFile later compares the
                    // stored data length against this length to set CreateNew.
                    using (FileStream writer = File.Create(newFileName, CopyBufferSize, FileFlagNoBuffering))
                    {
                        writer.SetLength(fileSize);
                        writer.Position = 0;

                        // A new file starts with Count 0 and DataLength 0, so the first AppendFile
                        // writes its snapshot right after the large header.
                        ProtoFileHeader header = new ProtoFileHeader { Id = Guid.NewGuid(), InterpretationType = interpretationType };
                        ProtoLargeFileHeader largeFileHeader = new ProtoLargeFileHeader();
                        largeFileHeader.Id = Guid.NewGuid();
                        largeFileHeader.Count = 0;
                        largeFileHeader.DataLength = 0;

                        header.ToStream(newFileStream);
                        largeFileHeader.ToStream(newFileStream);

                        // Both headers are written as one padded block. Example: 60 header bytes
                        // give a 512-byte buffer with 452 zeros, and later snapshots overwrite
                        // those zeros.
                        int randomFileSize = ((Convert.ToInt32(newFileStream.Length / CopyBufferSize)) + 1) * CopyBufferSize;
                        byte[] buffer = new byte[randomFileSize];
                        newFileStream.Position = 0;
                        while (newFileStream.Position < newFileStream.Length)
                        {
                            // On the first pass this branch always runs, because the buffer is
                            // already larger than what remains, so the loop makes one padded
                            // write.
                            if ((newFileStream.Length - newFileStream.Position) < randomFileSize)
                            {
                                randomFileSize = ((Convert.ToInt32(newFileStream.Length - newFileStream.Position) / CopyBufferSize) + 1) * CopyBufferSize;
                                buffer = new byte[randomFileSize];
                                for (int i = Convert.ToInt32(newFileStream.Length - newFileStream.Position); i < randomFileSize; i++)
                                    buffer[i] = 0;
                            }

                            newFileStream.Read(buffer, 0, randomFileSize);
                            writer.Write(buffer, 0, randomFileSize);
                        }
                    }
                }
            }

            // Returns the full path that was actually created, including any counter suffix.
            return newFileName;
        }

        #endregion Create File

        #region Interpretation

        /// <summary>
        /// Method to get snapshot file stream.
        /// </summary>
        /// <param name="recordSet">Record set to get stream.</param>
        /// <returns>Snapshot file stream.</returns>
        public static Stream GetSnapshotFileStream(IList<Record> recordSet)
        {
            // Throws InvalidOperationException on an empty set, and InvalidCastException if a
            // record does not implement IRecordTime; AppendFile calls this only after
            // recordSet.Any().
            DateTime startTime = recordSet.Min(rec => ((IRecordTime)rec).GetRecordTime());
            // The start comes from the smallest GetRecordTime() and the end from the largest
            // GetRecordTime(true) across all records.
            DateTime endTime = recordSet.Max(rec => ((IRecordTime)rec).GetRecordTime(true));

            PreconditionExtensions.Throws<InvalidDataException>(endTime < startTime, "Snapshot data is corrupt");

            MemoryStream memoryStream = new MemoryStream();
            Stream indexedStream = GetIndexedFileStream(recordSet);
            indexedStream.Position = 0;

            // Length is the length of the indexed body; readers add it to the body start to reach
            // the next snapshot header.
            ProtoSnapshotHeader snapshotHeader =
                new ProtoSnapshotHeader { Id = Guid.NewGuid(), StartTime = startTime, EndTime = endTime, Length = indexedStream.Length };
            // The CRC covers the indexed body; readers check it with CheckCRC and stop scanning at
            // the first snapshot that fails.
            snapshotHeader.SetCRC(indexedStream);

            // The header goes before the body, matching the order in which readers take them.
            snapshotHeader.ToStream(memoryStream);
            indexedStream.CopyTo(memoryStream);

            // The stream is returned at its end, and AppendFile rewinds it before copying.
            return memoryStream;
        }

        /// <summary>
        /// Gets the file stream to store in the database for indexed compressed files.
        /// </summary>
        /// <param name="recordSet">given record set</param>
        /// <returns>stream</returns>
        protected static Stream GetIndexedFileStream(IList<Record> recordSet)
        {
            IList<Stream> streamList = new List<Stream>();
            // The id order coming out of Distinct sets the order of both the index entries and the
            // record groups, so the two always line up.
            IEnumerable<Guid> recordIds = recordSet.ToList().ConvertAll(rec => rec.Id).Distinct();
            List<Record> indexedHeaderList = new List<Record>();
            foreach(Guid id in recordIds)
            {
                // Each group holds every record with that id, serialized with a length prefix, and
                // the stream length is what the index stores. The whole set is scanned once per
                // id.
                Stream stream = recordSet.Where(rec => rec.Id == id).ToList().ToStreamWithLength();
                streamList.Add(stream);
                // Index entries are kept in a List<Record> and serialized like records, and their
                // Length values let GetOffset find a group by adding up the lengths before it.
                indexedHeaderList.Add(new ProtoIndexedHeader
                {
                    Id = id,
                    Length = stream.Length
                });
            }
            Stream indexHeaderStream = indexedHeaderList.ToStreamWithLength();

            // The index goes first, then the groups. Example: ids A, B, A give an index of [A, B],
            // then A's two records, then B's one record; B's group starts lenA bytes after the
            // index.
            streamList.Insert(0, indexHeaderStream);
            MemoryStream fileStream = new MemoryStream();
            foreach (Stream stream in streamList)
                stream.CopyTo(fileStream);

            // The stream is returned at its end, and callers rewind it.
            return fileStream;
        }

        /// <summary>
        /// Gets the file stream to store in the database for recordset files.
        /// </summary>
        /// <param name="recordSet">given record set</param>
        /// <returns>stream</returns>
        protected static Stream GetRecordsetFileStream(IList<Record> recordSet)
        {
            return recordSet.ToStream();
        }

        #endregion Interpretation

        #region Read File

        /// <summary>
        /// Gets the configuration filename for the given file type.
        /// </summary>
        /// <param name="configFolder">given config folder name</param>
        /// <param name="fileTypeIndicator">given file type indicator</param>
        /// <returns>config file name</returns>
        private static string GetConfigFileName(string configFolder, string fileTypeIndicator)
        {
            // Only the top folder is searched. When several files match, the name that sorts
            // highest wins, and null is returned when none match.
            return Directory.EnumerateFiles(configFolder,
                MediaBase.ConfigFileIndicator + fileTypeIndicator +
                    MediaBase.FileExtensionSeparator + MediaBase.CrashConfigFileExtension,
                SearchOption.TopDirectoryOnly).OrderByDescending(name => name).FirstOrDefault();
        }

        /// <summary>
        /// Gets the list of configuration file records.
        /// </summary>
        /// <param name="configFolder">given full config folder path</param>
        /// <param name="configFileTypeIndicator">given config file type indicator</param>
        /// <returns>list of configuration records</returns>
        public static IList<Record> GetConfigRecords(string configFolder, string configFileTypeIndicator)
        {
            // The result stays an empty list when the folder or file is missing or when reading
            // fails.
            IList<Record> result = new List<Record>();
            try
            {
                if (Directory.Exists(configFolder))
                {
                    string newFileName = GetConfigFileName(configFolder, configFileTypeIndicator);
                    if (!String.IsNullOrEmpty(newFileName) && File.Exists(newFileName))
                    {
                        // GetFileRecords is a lazy iterator, so the file is opened, read and
                        // closed while FirstOrDefault runs inside this lock.
                        lock (string.Intern(newFileName.ToLower()))
                        {
                            // An empty id list reads every record. For Indexed or RecordSet files
                            // the time arguments are ignored and the single yielded list is taken.
                            result = GetFileRecords(newFileName, new List<Guid>(), DateTime.MaxValue, DateTime.MinValue)
                                .FirstOrDefault();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the folder name and swallowed.
                ex.Log("Failed to get config records: " + configFolder);
            }

            return result;
        }

        /// <summary>
        /// Lazily yields record lists from one file: one list for an Indexed or RecordSet file, one
        /// list per selected snapshot for an IndexedCompressed file, and nothing for a missing file
        /// or any other type. The file opens on first enumeration and stays open until enumeration
        /// ends or the enumerator is disposed; header parse errors reach the caller that
        /// enumerates.
        /// </summary>
        public static IEnumerable<IList<Record>> GetFileRecords(string fileName, IList<Guid> recordIds, 
            DateTime startTime, DateTime endTime, bool getPrevAndNext = false)
        {
            if (!File.Exists(fileName))
                yield break;

            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                //file header
                ProtoFileHeader fileHeader = ProtoFileHeader.FromStream(fs);
                // After the file header, the stream sits at the Indexed body, which
                // GetIndexedFileRecords reads using recordIds as a filter.
                if (fileHeader.InterpretationType == FileInterpretationType.Indexed)
                {
                    yield return GetIndexedFileRecords(recordIds, fs);
                }
                else if(fileHeader.InterpretationType == FileInterpretationType.RecordSet)
                {
                    // RecordSet files ignore both recordIds and the time range.
                    yield return GetRecordsetFileRecords(fs);
                }
                else if (fileHeader.InterpretationType == FileInterpretationType.IndexedCompressed)
                {
                    //file data header
                    ProtoLargeFileHeader largeUpperHeader = ProtoLargeFileHeader.FromStream(fs);

                    //out positions
                    IList<long> outPositions = new List<long>();
                    // previousPosition holds the body start of the last valid snapshot seen, and 0
                    // means no snapshot has been seen yet.
                    long previousPosition = 0;
                    // loadedLastMatch is set at the first matching snapshot; loadedMatch marks
                    // that the one snapshot after the matches has been taken.
                    bool loadedLastMatch = false;
                    bool loadedMatch = false;
                    // Both bounds are converted to UTC before being compared with snapshot times;
                    // ToUniversalTime treats a value of Unspecified kind as local time.
                    startTime = startTime.ToUniversalTime();
                    endTime = endTime.ToUniversalTime();
                    // The loop is bounded by the header Count, not by the file length, so the
                    // preallocated padding after the last snapshot is never parsed.
                    for (int i = 0; i < largeUpperHeader.Count; i++)
                    {
                        ProtoSnapshotHeader header = ProtoSnapshotHeader.FromStream(fs);
                        // After CheckCRC, the stream position is used as the body start, both to
                        // record a match and to skip the body.
                        if (header.CheckCRC(fs))
                        {
                            // A snapshot matches when it starts inside the range, or when the
                            // range start falls inside it. With getPrevAndNext, the first snapshot
                            // starting at or after the range start also matches, even if it starts
                            // after the range end.
                            if ((startTime <= header.StartTime && endTime >= header.StartTime) || // In range +
                                (startTime >= header.StartTime && startTime <= header.EndTime) || // Start in range +
                                (getPrevAndNext && !loadedLastMatch && startTime <= header.StartTime))  // Previous match +
                            {
                                // With getPrevAndNext, the snapshot just before the first match is
                                // added ahead of it, and only once.
                                if (getPrevAndNext && !loadedLastMatch && previousPosition != 0)
                                    outPositions.Add(previousPosition);

                                outPositions.Add(fs.Position);

                                loadedLastMatch = true;
                            }
                            else if (getPrevAndNext & loadedLastMatch && !loadedMatch)
                            {
                                // With getPrevAndNext, the first non-matching snapshot after the
                                // matches is added as the next one. Example: snapshots covering
                                // minutes 0–10, 10–20, 20–30 and 30–40, with a range of 15–22,
                                // yield all four: the first as previous, two matches, and the last
                                // as next.
                                outPositions.Add(fs.Position);

                                loadedMatch = true;
                            }

                            long loadingPosition = fs.Position + header.Length;
                            previousPosition = fs.Position;

                            fs.Position = loadingPosition; //skip file body
                        }
                        else
                        {
                            // A failed CRC ends the scan, but snapshots selected before it are
                            // still read below.
                            Log.AtError("GFR::Snapshot #" + i + " is corrupt in " + fileName);
                            //file is corrupt, bail out
                            break;
                        }
                    }

                    // Records are read only after the scan, by seeking back to each saved body
                    // start. Positions are saved in increasing order, so lists come out in file
                    // order.
                    foreach (long position in outPositions)
                    {
                        fs.Position = position;
                        yield return GetIndexedFileRecords(recordIds, fs);
                    }
                }
            }
        }

        /// <summary>
        /// Writes out the given file content to a file.
        /// </summary>
        /// <param name="fileName">given file name</param>
        /// <param name="fileStream">given file content</param>
        public static void WriteFileContent(string fileName, MemoryStream fileStream)
        {
            lock (string.Intern(fileName.ToLower()))
            {
                // Writes the bytes exactly as given, through a buffered handle with no header or
                // padding, and replaces any existing file.
                using (FileStream fileHandle = File.Create(fileName))
                {
                    int bufferSize = 128 * 2048;
                    byte[] buffer = new byte[bufferSize];
                    fileStream.Position = 0;
                    while (fileStream.Position < fileStream.Length)
                    {
                        if ((fileStream.Length - fileStream.Position) < bufferSize)
                            bufferSize = Convert.ToInt32(fileStream.Length - fileStream.Position);

                        fileStream.Read(buffer, 0, bufferSize);
                        fileHandle.Write(buffer, 0, bufferSize);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the file content for the given file stream.
        /// </summary>
        /// <param name="fileName">given file stream name</param>
        /// <returns>file stream</returns>
        public static Stream GetFileStream(string fileName)
        {
            // The result is null when the file is missing, is not a Stream-type file, or fails to
            // read; read failures are logged.
            Stream result = null;
            try
            {
                if (File.Exists(fileName))
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        //file header
                        ProtoFileHeader fileHeader = ProtoFileHeader.FromStream(fs);
                        // The body is everything from after the header to the end of the file,
                        // which WriteInnerStreamFile trimmed to the stored length. The returned
                        // copy sits at its end, so callers rewind it before reading.
                        if (fileHeader.InterpretationType == FileInterpretationType.Stream)
                            result = GetStreamFile(fs);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get file stream: " + fileName);
            }

            return result;
        }

        /// <summary>
        /// Gets the start of the given filestream.
        /// </summary>
        /// <param name="fileName">given file path</param>
        /// <returns>start of file</returns>
        public static DateTime GetStartOfFile(String fileName)
        {
            // DateTime.MaxValue means no start is known: the file is missing, is not
            // IndexedCompressed, has no snapshots, or failed to read.
            DateTime result = DateTime.MaxValue;
            try
            {
                if (File.Exists(fileName))
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        //file header
                        ProtoFileHeader fileHeader = ProtoFileHeader.FromStream(fs);
                        if (fileHeader.InterpretationType == FileInterpretationType.IndexedCompressed)
                        {
                            //file data header
                            ProtoLargeFileHeader largeUpperHeader = ProtoLargeFileHeader.FromStream(fs);
                            if (largeUpperHeader.Count > 0)
                            {
                                // Only the first snapshot header is read, and its CRC is not
                                // checked.
                                ProtoSnapshotHeader dataHeader = ProtoSnapshotHeader.FromStream(fs);
                                result = dataHeader.StartTime;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get first snapshot in file: " + fileName);

                //delete empty files
                try
                {
                    // A zero-length file cannot hold a header, so one that failed to parse is
                    // deleted; a non-empty file is kept even when unreadable.
                    if (File.Exists(fileName))
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        if (fileInfo.Length == 0)
                            fileInfo.Delete();
                    }
                }
                catch (Exception ex2)
                {
                    ex2.Log("Failed to delete corrupt file: " + fileName);
                }

                result = DateTime.MaxValue;
            }

            return result;
        }

        /// <summary>
        /// Gets the data range of the given filestream.
        /// </summary>
        /// <param name="fileName">given file path</param>
        /// <returns>range of data times</returns>
        public static Range<DateTime> GetDataRangeOfFile(string fileName)
        {
            // When nothing valid is found, the result is the pair MaxValue to MinValue, including
            // after a failure.
            DateTime startTime = DateTime.MaxValue;
            DateTime endTime = DateTime.MinValue;
            try
            {
                if (File.Exists(fileName))
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        //file header
                        ProtoFileHeader fileHeader = ProtoFileHeader.FromStream(fs);
                        if (fileHeader.InterpretationType == FileInterpretationType.IndexedCompressed)
                        {
                            //file data header
                            ProtoLargeFileHeader largeUpperHeader = ProtoLargeFileHeader.FromStream(fs);

                            //look at each data file
                            for (int i = 0; i < largeUpperHeader.Count; i++)
                            {
                                ProtoSnapshotHeader header = ProtoSnapshotHeader.FromStream(fs);
                                if (header.CheckCRC(fs))
                                {
                                    // The earliest start and latest end are taken across all valid
                                    // snapshots, so snapshots stored out of time order still give
                                    // the full span.
                                    if (header.StartTime < startTime)
                                        startTime = header.StartTime;

                                    if (header.EndTime > endTime)
                                        endTime = header.EndTime;

                                    fs.Position += header.Length; //skip file body
                                }
                                else
                                {
                                    Log.AtError("GLSIF::Snapshot #" + i + " is corrupt in " + fileName);
                                    //file is corrupt, bail out
                                    break;
                                }
                            }
                        }
                        else if (fileHeader.InterpretationType == FileInterpretationType.RecordSet)
                        {
                            // A RecordSet file uses the first record's GetRecordTime() and the
                            // last record's GetRecordTime(true), which gives the full span only if
                            // the records are stored in time order. A record that does not
                            // implement IRecordTime leaves that bound at its sentinel.
                            IList<Record> records = GetRecordsetFileRecords(fs);
                            if (records.Count > 0)
                            {
                                Record startRecord = records[0];
                                Record endRecord = records[records.Count - 1];
                                if (startRecord is IRecordTime)
                                    startTime = (startRecord as IRecordTime).GetRecordTime();
                                if (endRecord is IRecordTime)
                                    endTime = (endRecord as IRecordTime).GetRecordTime(true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get last snapshot in file: " + fileName);
                startTime = DateTime.MaxValue;
                endTime = DateTime.MinValue;
            }

            return new Range<DateTime>(startTime, endTime);
        }

        /// <summary>
        /// Gets number of snapshots in given filestream.
        /// </summary>
        /// <param name="fileName">given file path</param>
        /// <returns>Number of snapshots</returns>
        public static int GetNumberOfSnapshotsInFile(string fileName)
        {
            int result = 0;
            try
            {
                if (File.Exists(fileName))
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        //file header
                        ProtoFileHeader fileHeader = ProtoFileHeader.FromStream(fs);
                        // An Indexed file counts as one snapshot, and an IndexedCompressed file
                        // reports the header Count without checking snapshot CRCs. Other types,
                        // missing files and failures give 0.
                        if (fileHeader.InterpretationType == FileInterpretationType.Indexed)
                            result = 1;
                        else if (fileHeader.InterpretationType == FileInterpretationType.IndexedCompressed)
                        {
                            //file data header
                            ProtoLargeFileHeader largeUpperHeader = ProtoLargeFileHeader.FromStream(fs);
                            result = largeUpperHeader.Count;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get number of snapshots: " + fileName);
            }

            return result;
        }

        /// <summary>
        /// Gets a record set from the given compressed file content.
        /// </summary>
        /// <param name="recordIds">given record id filters</param>
        /// <param name="fileStream">given file content</param>
        /// <returns>records in indexed file</returns>
        public static IList<Record> GetIndexedFileRecords(IList<Guid> recordIds, Stream fileStream)
        {
            IList<Record> recordSet = new List<Record>();
            // Reading the length-prefixed index leaves the stream at the first group, and every
            // group offset is measured from that point.
            IList<ProtoIndexedHeader> headerList = fileStream.ToObjectsWithLength<ProtoIndexedHeader>();
            long dataOffset = fileStream.Position;
            if(recordIds.Count == 0)
            {
                //stuff all items
                long offset = 0;
                // With no filter, groups are read in index order by seeking to the running offset,
                // so each read starts at a group boundary.
                foreach (ProtoIndexedHeader header in headerList)
                {
                    if (offset >= 0)
                    {
                        fileStream.Seek(dataOffset + offset, SeekOrigin.Begin);
                        // Seeking with SeekOrigin.Begin from the absolute dataOffset lets this
                        // work when the index starts mid-file, as for a snapshot body passed in by
                        // GetFileRecords.
                        recordSet.Append(fileStream.ToObjectsWithLength());
                    }
                    offset += header.Length;
                }
            }
            else
            {
                //get each item
                foreach(Guid id in recordIds)
                {
                    // Requested ids are read in request order; unknown ids are skipped, and an id
                    // requested twice is read twice.
                    long offset = GetOffset(headerList, id);
                    if(offset >= 0)
                    {
                        fileStream.Seek(dataOffset + offset, SeekOrigin.Begin);
                        recordSet.Append(fileStream.ToObjectsWithLength());
                    }
                }
                
            }

            return recordSet;
        }

        /// <summary>
        /// Gets a record set from the given file content.
        /// </summary>
        /// <param name="fileStream">given file content</param>
        /// <returns>records in indexed file</returns>
        public static IList<Record> GetRecordsetFileRecords(Stream fileStream)
        {
            // The record set is followed by the zero padding to whole 512-byte units; read to the
            // file's end as a fixed length, the first zero byte ends the record set.
            RecordSet recordSet = (RecordSet)RuntimeTypeModel.Default.Deserialize(fileStream, null, typeof(RecordSet), fileStream.Length - fileStream.Position);
            // When deserialization yields null, an empty array is returned instead.
            return recordSet?.Records ?? new Record[0];
        }

        /// <summary>
        /// Gets the stream file content from the given file stream.
        /// </summary>
        /// <param name="fileStream">given file stream</param>
        /// <returns>file content</returns>
        protected static Stream GetStreamFile(Stream fileStream)
        {
            MemoryStream resultStream = new MemoryStream();
            // Copies from the current position to the end, leaving the result at its end.
            fileStream.CopyTo(resultStream);
            return resultStream;
        }

        /// <summary>
        /// Gets that offset of the given id.
        /// </summary>
        /// <param name="headerList">list of headers</param>
        /// <param name="id">given id</param>
        /// <returns>offset, if nof found, returns -1</returns>
        protected static long GetOffset(IList<ProtoIndexedHeader> headerList, Guid id)
        {
            // Adds up the lengths of the groups before the first match. Example: an index of
            // [A:100, B:40, C:70] gives 140 for C, 0 for A and -1 for an absent id.
            long offset = 0;
            bool found = false;
            foreach(ProtoIndexedHeader header in headerList)
            {
                if(header.Id == id)
                {
                    found = true;
                    break;
                }

                offset += header.Length;
            }

            return found ? offset : -1;
        }

        #endregion Read File
    }
}
