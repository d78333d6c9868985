/*
 * A contract for reading and writing a file of crash data. Entries are keyed by a file time id, a
 * CrashFileTypes value and an optional description. SetFileReference names the file and says
 * whether it is being read. Lookups find intervals, the nearest file before or after a time, or
 * files over a range, and return their data streams. Writes store config and data streams and
 * finish with Save, Close or Delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.DataTranslator
{
    public interface IMediaReaderWriter
    {
        void SetFileReference( string file, bool isReading );
        void Close();

        bool DoesIntervalExist(IFileTimeId fileTimeId, CrashFileTypes crashType, string additionalDescription = "");
        IFileTimeId GetClosestNextFile(CrashFileTypes crashType, string additionalDescription, DateTime timestamp);
        IFileTimeId GetClosestPreviousFile(CrashFileTypes crashType, string additionalDescription, DateTime timestamp);
        /// <summary>
        /// Returns a list, so one file id and type can yield several memory streams.
        /// </summary>
        IList<MemoryStream> GetDataStream(IFileTimeId fileTimeId, CrashFileTypes crashType, string description = "");
        IList<IFileTimeId> GetFilesIncludingPreviousAndNext(CrashFileTypes crashType, string additionalDescription, DateTime startTime, DateTime endTime);
        IList<IFileTimeId> GetFilesOfType(CrashFileTypes crashType, string description);

        void SaveCrashConfigFile( Stream configStream );
        void SaveDataStreamFile( IFileTimeId fileTimeId, CrashFileTypes crashType, string additionalDescription, Stream dataStream );

        IList<string> GetEntries();
        MemoryStream GetStream(string itemName);
        MemoryStream GetConfigStream();
        void SaveStream( Stream configStream, string fileName );
        bool Save(string fileName);
        void Delete();

        IFileTimeHelper FileTimeHelper {get;}

        bool ClearStreamFile(CrashFileTypes crashType);
    }
}
