/*
 * Runs comparisons of CMS data files against the connected provider, either manually or at
 * startup. Start binds the CompareData command to a handler that asks the user for a file, then
 * runs the waveform comparison followed by the measurement comparison. Start also subscribes to
 * database initialization. When CompareOnStartup is true and CompareCommand is set, that event
 * starts a background run: it sets the range to the last hour, selects every location, executes
 * CompareCommand with a fixed path, and compares that file in the same order.
 */
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.Services.Files;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Normevex.Client.CMS.Services.Files
{
	public class DataComparisonService : IClientService
	{
		private readonly IDataStore dataStore;
		private readonly IProvider provider;
		private readonly IProviderEvents providerEvents;
		private readonly IStore locationStore;
		public DataComparisonService(IDataStore dataStore, IProvider provider, IProviderEvents providerEvents, IStore locationStore)
		{
			this.dataStore = dataStore;
			this.provider = provider;
			this.providerEvents = providerEvents;
			this.locationStore = locationStore;
		}

		public ICommand CompareCommand { get; set; }

		#region IClientService Members
		/// <summary>
		/// Set from outside along with CompareCommand; the startup run requires both.
		/// </summary>
		public bool CompareOnStartup { get; set; }
		public void Start()
		{
			UI.AddApplicationCommandBinding(CmsCommands.CompareData, (s, o) => Compare(s, o));

			if (null != providerEvents)
			{
				providerEvents.DatabaseInitializedEvent += ProviderEvents_DatabaseInitializedEvent;
			}			
		}


		private void ProviderEvents_DatabaseInitializedEvent()
		{
			if (CompareOnStartup && CompareCommand != null)
			{
				// Runs off the event thread, starting after a ten-second sleep.
				Task.Factory.StartNew(() => {
					Thread.Sleep(10000);
					UI.RaiseCommandHandlers(CmsCommands.SetRange, new Range<DateTime>(DateTime.Now.AddHours(-1), DateTime.Now));
					var locations = locationStore.All<Location>(new Location());
					// Every stored location is marked selected and saved before CompareCommand
					// runs.
					locations.Each(loc => loc.IsSelected = true);
					locationStore.UpdateMany(locations);

					var fileName = "C:\\Temp\\DataComparisonFile.cms";
					Log.AtError("Exporting data...");
					// Both comparisons then open this same path, and each writes its report beside
					// it as path + "_comparison.txt".
					CompareCommand.Execute(fileName);
					Log.AtError("Comparing waveforms...");					
					new DataCompareWaveforms(dataStore, provider).Compare(fileName);
					Log.AtError("Comparing measurements...");
					new DataCompareMeasurements(dataStore, provider).Compare(fileName);
					Log.AtError("Done Comparing");
				});
			}
		}

		/// <summary>
		/// Handler for the CompareData command; neither argument is used.
		/// </summary>
		private void Compare(Guid yo, object nothing)
		{
			var file = UI.ShowOpenDialog(Strings.ExportDataFileFormat, "OpenTordatorNormevexFile", true);
			if (!string.IsNullOrEmpty(file))
			{
				new DataCompareWaveforms(dataStore, provider).Compare(file);
				var c = new DataCompareMeasurements(dataStore, provider).Compare(file);
			}
			// The message appears even when the dialog returns no file.
			UI.ShowMessage("Data Comparison Complete", icon: MessageBoxImage.Hand);
		}
		#endregion
	}
}
