/*
 * Binds the CompareData command and can also start an unattended export-and-compare run once the
 * database is initialized. The manual path asks the user for a file and runs the waveform
 * comparison and then the measurement comparison. The startup path waits, sets the range to the
 * last hour, selects all locations, exports through CompareCommand to a fixed file, and then runs
 * the same two comparisons.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;

namespace Normevex.CoreDisplay.Files
{
    public class DataComparisonService : IClientService
    {
        private IDataStore data_store;
        private IProvider provider;
        private IProviderEvents providerEvents;
        private IStore locationStore;
        
        public DataComparisonService(
            IDataStore data_store,
            IProvider provider,
            IProviderEvents providerEvents,
            IStore locationStore)
        {
            this.data_store = data_store;
            this.provider = provider;
            this.providerEvents = providerEvents;
            this.locationStore = locationStore;
        }

        public ICommand CompareCommand { get; set; }

        public bool CompareOnStartup { get; set; }
        
        public void Start()
        {
            UI.AddApplicationCommandBinding(
                DisplayCommands.CompareData, Compare, null);

            // Without provider events the startup run can never be triggered.
            if (providerEvents.IsNotNull())
            {
                providerEvents.DatabaseInitializedEvent += ProviderEvents_DatabaseInitializedEvent;
            }
        }

        private void ProviderEvents_DatabaseInitializedEvent()
        {
            // CompareCommand is set from outside this class; unless it is set and CompareOnStartup
            // is on, initialization does nothing here.
            if (CompareOnStartup && CompareCommand != null)
            {
                // Runs on a task so that the ten-second wait does not hold up the code that raised
                // the event.
                Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(10000);

                    UI.RaiseCommandHandlers(DisplayCommands.SetRange, new Range<DateTime>(DateTime.Now.AddHours(-1), DateTime.Now));

                    var locations = locationStore.All<Location>(new Location());

                    // Every location is marked selected and saved so that the export covers them
                    // all.
                    locations.Each(loc => loc.IsSelected = true);

                    locationStore.UpdateMany(locations);
                   
                    var file = @"C:\Temp\DataComparisonFile.cms";

                    Log.AtError("Exporting data...");
                    // The comparisons below open this same path after this call returns.
                    CompareCommand.Execute(file);
            
                    Log.AtError("Comparing waveforms...");
                    // Both comparisons pass the same path, so the second one's truncating create
                    // replaces this report file.
                    new DataCompareWaveforms(data_store, provider).Compare(file);

                    Log.AtError("Comparing measurements...");
                    new DataCompareMeasurements(data_store, provider).Compare(file);

                    Log.AtError("Done Comparing");
                });
            }
        }

        private void Compare(Guid page, object context)
        {
            var file = UI.ShowOpenDialog(Strings.ExportDataFileFormat, "OpenSetpointNormevexFile", true);

            if (!string.IsNullOrEmpty(file))
            {
                new DataCompareWaveforms(data_store, provider).Compare(file);

                new DataCompareMeasurements(data_store, provider).Compare(file);
            }

            // Shown even when the dialog was cancelled and nothing was compared.
            UI.ShowMessage("Data Comparison Complete", MessageBoxImage.Hand);
        }
    }
}
