using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.DataExporters;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.ViewModels.Export;
using Setpoint.Core;

namespace Normevex.Client.CMS.ViewModels.Export
{
    /// <summary>
    /// Exports the recorded values of the selected locations, or of one plot, to a CSV file
    /// through the CsvDataExporter. Each static source is paired with the waveform source in the
    /// same slot and read as one buffered source; slots with a missing source are skipped.
    /// </summary>
    public class CSVFileExporterViewModel : AFCsvExporterViewModel
    {
        private readonly IList<IBufferedDataRetrieval> dataSources;
        private readonly IProviderCommit providerCommit;
        private IList<Location> plotRoots;

        public CSVFileExporterViewModel(IStore store, IProvider provider, IProviderEvents providerEvents,
            IList<IDataSource> staticDataSources, IList<IDataSource> waveformDataSources,
            IEnumerable<ITimeService> timeServiceList, IProviderCommit providerCommit)
            : base(store, provider, providerEvents, null, new CsvFileWriter(), store, timeServiceList, null, "CSV File Exporter")
        {
            this.providerCommit = providerCommit;
            dataSources = staticDataSources.Zip(waveformDataSources, (s, w) => new { s, w })
                .Where(p => p.s.IsNotNull() && p.w.IsNotNull())
                .Select(p => (IBufferedDataRetrieval)new AFBufferedDataRetrieval(p.s, p.w, null, provider))
                .ToList();
            ExportCommand.Extension = "csv";
        }

        public bool IncludeWaveforms { get; set; }
        public bool UseDebug { get; set; }
        public bool RecordedValues { get; set; }

        /// <summary>
        /// Asks for a CSV file and exports the data under the plot's asset to it.
        /// </summary>
        public void ExportPlot(Plot plot)
        {
            plotRoots = new List<Location> { new Location { AssetId = plot.AssetId, Name = plot.Title } };
            ExportCommand.Execute(null);
            plotRoots = null;
        }

        protected override void ExecuteExportCMS(object file_name)
        {
            // Unsaved changes to the open file are offered for saving first; a cancel stops the
            // export.
            if (providerCommit.IsNull() || providerCommit.CheckNeedsSaving(true, false))
            {
                base.ExecuteExportCMS(file_name);
            }
        }

        protected override IList<Location> GetExportRoots()
        {
            return plotRoots ?? base.GetExportRoots();
        }

        protected override IDataExporter GetCsvExporter()
        {
            return new CsvDataExporter(provider, dataSources, writer);
        }

        /// <summary>
        /// Writes the CSV that the exporter hands over as information straight to the export file.
        /// </summary>
        private sealed class CsvFileWriter : IBufferedDataWriter
        {
            public string Error { get; private set; }
            public string DatabaseName { get; private set; }

            public void Initialize(string databaseName)
            {
                DatabaseName = databaseName;
            }

            public void CloseWriter()
            {
                DatabaseName = string.Empty;
            }

            public void WriteInformation(Stream infoStream, string infoName)
            {
                using (var file = File.Create(DatabaseName))
                {
                    infoStream.CopyTo(file);
                }
            }

            public string GetCurrentFileName(CrashFileTypes fileType, string description) { throw new NotSupportedException(); }
            public long GetFileSize(CrashFileTypes fileType) { throw new NotSupportedException(); }
            public bool SaveFile(string fileName) { throw new NotSupportedException(); }
            public void Delete(string fileName) { throw new NotSupportedException(); }
            public bool DeleteOldestData(Func<bool> needDeleteMore) { throw new NotSupportedException(); }
            public string WriteConfiguration(IList<Record> configRecords, DateTime timestamp, bool fromCms) { throw new NotSupportedException(); }
            public string WriteData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, DateTime startTime, DateTime endTime, string description) { throw new NotSupportedException(); }
            public string AppendData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, Range<DateTime> dataRange, string description) { throw new NotSupportedException(); }
        }
    }
}
