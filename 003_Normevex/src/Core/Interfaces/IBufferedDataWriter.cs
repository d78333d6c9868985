/*
 * Declares a writer of buffered data files: it is initialized with a database name, writes
 * configuration, data or appended data for each crash file type, and returns a string from each of
 * these writes. It also reports file names and sizes, saves and deletes files, and deletes the
 * oldest data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IBufferedDataWriter
    {
        string Error { get; }
        string DatabaseName { get; }
        string GetCurrentFileName(CrashFileTypes fileType, string description);
        long GetFileSize(CrashFileTypes fileType);
        void WriteInformation(Stream infoStream, string infoName);
        bool SaveFile(string fileName);
        void Delete(string fileName);
        /// <summary>
        /// Takes a Func&lt;bool&gt; callback instead of a count or a size, and returns a bool.
        /// </summary>
        bool DeleteOldestData(Func<bool> needDeleteMore);
        void Initialize(string databaseName);
        void CloseWriter();
        string WriteConfiguration(IList<Record> configRecords, DateTime timestamp, bool fromCms);
        string WriteData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, DateTime startTime, DateTime endTime, string description);
        string AppendData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, Range<DateTime> dataRange, string description);
    }

    /// <summary>
    /// Each event has a method of the same name without the Event suffix, with the same arguments.
    /// </summary>
    public interface IBufferedDataWriterEvents : IClientEvents
    {
        event Action<string, IList<string>> DeletedEvent;
        event Action<string, string> WrittenEvent;
        void Deleted(string databaseName, IList<string> fileList);
        void Written(string databaseName, string fileName);
    }
}
