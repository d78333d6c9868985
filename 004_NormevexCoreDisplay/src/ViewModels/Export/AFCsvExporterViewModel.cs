using System;
using System.Collections.Generic;
using System.Threading;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;

namespace Normevex.CoreDisplay.ViewModels.Export
{
    /// <summary>
    /// Exports the values under the selected AF locations to a CSV file, through the CSV data
    /// exporter that the exporter module registers as "AFToCsvData".
    /// </summary>
    public class AFCsvExporterViewModel : BaseExporterViewModel
    {
        private readonly IDataExporter csvExporter;

        public AFCsvExporterViewModel(IStore store, IProvider provider, IProviderEvents providerEvents, IBufferService bufferService,
            IBufferedDataWriter bufferWriter, IStore locationStore, IEnumerable<ITimeService> timeServiceList, IDataExporter csvExporter,
            string name = "AFCsvExporter")
            : base(store, provider, providerEvents, bufferService, bufferWriter, locationStore, timeServiceList, name)
        {
            this.csvExporter = csvExporter;
        }

        /// <summary>
        /// The exporter that writes the CSV; a subclass may build it per export.
        /// </summary>
        protected virtual IDataExporter GetCsvExporter()
        {
            return csvExporter;
        }

        protected override bool ExportAll(IList<Location> roots, IList<ITimeService> timeSourceList, CancellationTokenSource cancelToken)
        {
            return ExportTask(new List<IDataExporter> { GetCsvExporter() }, roots, Strings.ToCsv, ExportType.ToCsv,
                new List<DateTime>(), timeSourceList, cancelToken);
        }

        /// <summary>
        /// The base steps plus the one ToCsv task in ExportAll.
        /// </summary>
        protected override int GetStepCount()
        {
            return base.GetStepCount() + 1;
        }

        protected override string GetExportDialogTitle()
        {
            return Strings.SaveExportCsvFileTitle;
        }

        protected override string GetExportTypeFileFormat()
        {
            return Strings.csv_fileDescription + @" (*.csv)|*.csv";
        }

        protected override string GetMenuItemText()
        {
            return Strings.ExportCsvMenu;
        }

        protected override string GetMenuItemToolTipText()
        {
            return Strings.ExportAFToCsv;
        }
    }
}
