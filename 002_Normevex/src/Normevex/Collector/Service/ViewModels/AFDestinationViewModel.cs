/*
 * View model over AdapterDatabase records that fills a blank server or database name on its first
 * record with defaults from the default PI System. It also lets the user pick an AF database in a
 * selection dialog, and imports a file as an offline rack. The import path builds a default rack
 * entry and shows a settings dialog. It then asks the remote validation service to check the AF
 * destination and waits up to one minute for the completion event. Only then does it add the rack,
 * job and destination records to the store. When IncludeAF is false, the default lookups return
 * fallback values and both command handlers do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.UI;

using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Wcf;

using Normevex.Collector.Service.Windows;

using Normevex.CoreDisplay.Adapter.AF;
using Normevex.Core.Interfaces;
using System.Windows.Threading;
using Normevex.Core.Model;

namespace Normevex.Collector.Service.ViewModels
{
	public class AFDestinationViewModel : ViewModel<AdapterDatabase>
	{
		#region Constructors

		/// <summary>
		/// Binds the AF database selection and file import commands to this instance; the
		/// validation channel and events are kept for UpdateBackfillEntry.
		/// </summary>
		public AFDestinationViewModel(string nameId, string serviceName, IStore store, ChannelWrapper<IServiceValidationService> validationFactory, IServiceValidationEvents validationEvents, Func<AdapterDatabase, bool> where)
			: base(nameId, store, false, null, where)
		{
			this.serviceName = serviceName;
			this.validationServiceFactory = validationFactory;
			UI.AddApplicationCommandBinding(NormevexCommands.SelectAfDatabase, (id, args) => this.PIDialogConnect());

			UI.AddApplicationCommandBinding(NormevexCommands.ImportFileToAf, (id, args) => this.ExecuteImportFile());
			this.validationServiceEvents = validationEvents;
		}

		#endregion

		#region Properties
		/// <summary>
		/// Starts unsignaled; UpdateBackfillEntry resets it before each validation request, and the
		/// completion handler sets it.
		/// </summary>
		protected ManualResetEvent ValidationCompleteEvent = new ManualResetEvent(false);
		protected string importFile = string.Empty;
		private readonly string serviceName = string.Empty;
		private readonly ChannelWrapper<IServiceValidationService> validationServiceFactory;
		private readonly IServiceValidationEvents validationServiceEvents;
		/// <summary>
		/// Only ever ORed to true by the changed handler during a run, so one failing batch marks
		/// the whole run failed until UpdateBackfillEntry clears it.
		/// </summary>
		protected bool ValidationInErrorStatus;
		protected bool includeAF;
		public bool IncludeAF { get { return includeAF; } set { Set(ref includeAF, value, () => IncludeAF); } }
		public string ImportFile { get { return importFile; } set { Set(ref importFile, value, () => ImportFile); } }
		#endregion

		#region Methods

		protected override void OnAddedComplete()
		{
			base.OnAddedComplete();
			UpdateEmptyDestination();
		}
		protected override void OnUpdateComplete()
		{
			base.OnUpdateComplete();
			UpdateEmptyDestination();
		}

		protected override void OnItemsLoaded()
		{
			base.OnItemsLoaded();
			UpdateEmptyDestination();
		}

		/// <summary>
		/// Examines only the first item and writes it back only if a default actually changed a
		/// value. For example, with an empty server, an empty database and IncludeAF false,
		/// ServerName becomes the machine name, DatabaseName becomes "Setpoint", and one Update is
		/// issued.
		/// </summary>
		private void UpdateEmptyDestination()
		{
			bool somethingChanged = false;
			AdapterDatabase adapter = (AdapterDatabase)Items.FirstOrDefault();
			if (adapter.IsNotNull())
			{
				if (adapter.ServerName.IsNullOrEmpty())
				{
					string oldNameValue = adapter.ServerName;
					adapter.ServerName = GetDefaultAFServer();
					if (oldNameValue != adapter.ServerName)
					{
						somethingChanged = true;
					}
				}

				if (adapter.DatabaseName.IsNullOrEmpty())
				{
					string oldDatabaseValue = adapter.DatabaseName;
					adapter.DatabaseName = GetDefaultAFDatabase();
					if (oldDatabaseValue != adapter.DatabaseName)
					{
						somethingChanged = true;
					}
				}

				if (somethingChanged)
				{
					Update(new List<Record> { adapter });
				}
			}
		}

		/// <summary>
		/// Falls back to the local machine name; with IncludeAF, the host of the default PI
		/// System's connection replaces it. Errors are logged and the fallback is returned.
		/// </summary>
		private string GetDefaultAFServer()
		{
			string server = Environment.MachineName;
			try
			{
				if (IncludeAF)
				{
					var systems = new PISystems();
					var system = systems.DefaultPISystem;
					if (null != system)
					{
						server = system.ConnectionInfo.Host;
					}
				}
			}
			catch (Exception ex)
			{
				Log.AtError(@"Unable to get default Pi System: " + ex.Message);
			}

			return server;
		}

		/// <summary>
		/// Returns an empty string unless IncludeAF is set and both a default PI System and its
		/// default PI server exist; exceptions are logged.
		/// </summary>
		private string GetDefaultPiServer()
		{
			string server = string.Empty;
			try
			{
				if (IncludeAF)
				{
					var systems = new PISystems();
					var system = systems.DefaultPISystem;
					if (null != system)
					{
						var servers = PIServers.GetPIServers(system);
						var defaultServer = servers.DefaultPIServer;
						if (defaultServer != null)
						{
							server = defaultServer.Name;
						}
					}

				}
			}
			catch (Exception ex)
			{
				Log.AtError(@"Unable to get default Pi Server: " + ex.Message);
			}

			return server;
		}

		/// <summary>
		/// Falls back to "Setpoint" when IncludeAF is off, no default system or database exists, or
		/// the lookup throws.
		/// </summary>
		private string GetDefaultAFDatabase()
		{
			string defaultDatabase = @"Setpoint";
			try
			{
				if (IncludeAF)
				{
					var systems = new PISystems();
					var system = systems.DefaultPISystem;
					if (null != system)
					{
						var database = system.Databases.DefaultDatabase;
						if (null != (AFObject)database)
						{
							defaultDatabase = database.Name;
						}
					}

				}
			}
			catch (Exception ex)
			{
				Log.AtError(@"Unable to get default Pi System Database: " + ex.Message);
			}

			return defaultDatabase;
		}

		/// <summary>
		/// Validation and the store write happen only after the user confirms the settings dialog;
		/// any exception is logged rather than rethrown.
		/// </summary>
		protected void ExecuteImportFile()
		{
			try
			{
				if (IncludeAF)
				{
					RackBackfillConfigurationView rackEntry = CreateDefaultRecord();

					if (EditSettings(rackEntry))
					{
						UpdateBackfillEntry(rackEntry);
					}
				}
			}
			catch (Exception ex)
			{
				ex.Log("Failed to import file to PI");
			}
		}

		private void ValidationEvents_ValidationChangedEvent(IList<ValidationStatus> validationList)
		{
			// Marks the run failed if any status in the batch reports a component or overall
			// failure; later passing batches cannot clear it.
			this.ValidationInErrorStatus |= validationList.Any(v => v.IsComponentFail || v.IsFail);
		}

		private void ValidationEvents_ValidationCompletedEvent()
		{
			this.ValidationCompleteEvent.Set();
		}

		/// <summary>
		/// The outcome does not come back as a return value but through the validation events. The
		/// first item, which is null when there are no items, is sent with the rack configuration,
		/// and only the AF destination validator is requested.
		/// </summary>
		protected void IsValidAfDestination(RackCollectionConfiguration rackConfig)
		{
			AdapterDatabase afDatabase = (AdapterDatabase)Items.FirstOrDefault();

			RackCollectionConfiguration rackCollectionConfiguration = rackConfig;
			IList<Record> updatingRecords = new List<Record> { afDatabase, rackCollectionConfiguration };
			validationServiceFactory.Get().ValidateSpecific(new List<string> { AFDestinationValidator.afComponentName }, updatingRecords);
		}

		protected void UpdateBackfillEntry(RackBackfillConfigurationView rackEntry)
		{
			bool passedAllValidations = false;
			string exceptionMessage = string.Empty;
			try
			{
				// Subscribing before the request is sent ensures that events raised for this
				// request reach the handlers.
				validationServiceEvents.ValidationChangedEvent += ValidationEvents_ValidationChangedEvent;
				validationServiceEvents.ValidationCompletedEvent += ValidationEvents_ValidationCompletedEvent;

				this.ValidationInErrorStatus = false;
				// Clears the flag and the signal left by any earlier run, so a stale result is not
				// read as this one.
				this.ValidationCompleteEvent.Reset();
				this.IsValidAfDestination(rackEntry.RackConfig);
				// Blocks the calling thread for up to one minute; a timeout counts as a failure
				// even if no error status arrived.
				bool signalReceived = this.ValidationCompleteEvent.WaitOne(new TimeSpan(0, 1, 0));

				validationServiceEvents.ValidationChangedEvent -= ValidationEvents_ValidationChangedEvent;
				validationServiceEvents.ValidationCompletedEvent -= ValidationEvents_ValidationCompletedEvent;

				// With the signal received and no failure flagged, the records are added; a
				// timeout or any failing status takes the failure path instead.
				passedAllValidations = signalReceived && !this.ValidationInErrorStatus;
				if (passedAllValidations)
				{
					IList<Record> records = new List<Record>();
					records.Add(rackEntry.RackConfig);
					records.Add(rackEntry.CollectionInfo);
					records.Add(rackEntry.Destination);
					Store.AddMany(records);
				}
				else
				{
					exceptionMessage = "PIServerNotSupportDeleteRange".Translate();
				}
			}
			catch (Exception ex)
			{
				exceptionMessage = ex.Message;
				ex.Log("Failed to connect to PI/AF");
			}

			// Both the failed-validation path and the exception path end here, showing
			// exceptionMessage in a translated message box and logging it.
			if (!passedAllValidations)
			{
				MessageBox.Show(string.Format("CannotBackfill".Translate(), exceptionMessage));
				Log.AtError(string.Format("Cannot update backfill entry.  Check connection information and version of the PI Server. {0}",
											  exceptionMessage));
			}
		}

		private bool EditSettings(RackBackfillConfigurationView rackEntry)
		{
			// The dialog edits rackEntry in place; the result is whether the user confirmed it.
			IPiSettingsEditor windowModel = UI.ShowDialog<IPiSettingsEditor>(rackEntry, false);
			bool areChanges = windowModel.OKed;
			return areChanges;
		}

		/// <summary>
		/// Builds a new offline import rack. The PIImport destination supplies the AF server and
		/// database, and the PITag destination supplies the PI server name; a missing destination
		/// yields empty strings. The new rack id is used as the job's RackConfigurationId and as
		/// the destination's ServerName. The destination's DatabaseName holds the PIImport record's
		/// Id, or a fresh Guid when there is none.
		/// </summary>
		private RackBackfillConfigurationView CreateDefaultRecord()
		{
			Guid newId = Guid.NewGuid();
			AdapterDatabase afDest = this.Store.All(new AdapterDatabase()).FirstOrDefault(dest => dest.DatabaseType == DatabaseType.PIImport);
			AdapterDatabase piDest = this.Store.All(new AdapterDatabase()).FirstOrDefault(dest => dest.DatabaseType == DatabaseType.PITag);
			RackBackfillConfigurationView rackEntry
				= new RackBackfillConfigurationView
					  {
						  AFServer = afDest.IsNotNull() ? afDest.ServerName : string.Empty,
						  AFDatabase = afDest.IsNotNull() ? afDest.DatabaseName : string.Empty,
						  RackConfig = new RackCollectionConfiguration
						  {
							  Id = newId,
							  PIServerName = piDest.IsNotNull() ? piDest.ServerName : string.Empty,
							  IsOfflineRack = true,
							  XCDatabaseName = string.Empty,
							  DeviceType = "IMPORT",
							  IsReadFromHDEnabled = true,
						  },
						  CollectionInfo = new RackJobConfiguration()
						  {
							  Id = Guid.NewGuid(),
							  RackConfigurationId = newId,
							  IsCollecting = true
						  },
						  Destination = new AdapterDatabase()
										{
											Id = Guid.NewGuid(),
											ServerName = newId.ToString(),
											DatabaseName = afDest.IsNotNull() ? afDest.Id.ToString() : Guid.NewGuid().ToString(),
											DatabaseType = DatabaseType.NormevexSoft,
											IsActive = true
										}
					  };
			return rackEntry;
		}

		/// <summary>
		/// Without an existing item, a new PIImport record is built from the defaults. Its server
		/// and database names preselect the dialog's system and database; either may be null if
		/// lookups fail.
		/// </summary>
		protected void PIDialogConnect()
		{
			try
			{
				if (this.IncludeAF)
				{
					AdapterDatabase afDestination = (AdapterDatabase)Items.FirstOrDefault();
					if (afDestination.IsNull())
					{
						afDestination
							= new AdapterDatabase
							{
								Id = Guid.NewGuid(),
								ServerName = GetDefaultAFServer(),
								DatabaseName = GetDefaultAFDatabase(),
								DatabaseType = DatabaseType.PIImport,
								IsActive = true
							};
					}

					var systems = new PISystems();
					PISystem piSystem = systems[afDestination.ServerName];
					AFDatabase afDatabase = null;
					if (piSystem.IsNotNull())
					{
						afDatabase = piSystem.Databases[afDestination.DatabaseName];
					}
					IWin32Window windowForm = UI.MainControl as IWin32Window;
					AFDatabase selectedDatabase = null;
					// selectedDatabase is read after this call, so it holds a choice only if the
					// lambda has run by then; a cancelled dialog leaves it null and nothing
					// changes.
					UI.Update(
						() => selectedDatabase = AFOperations.SelectDatabase(windowForm, piSystem, afDatabase),
						string.Empty, DispatcherPriority.Normal);

					if (selectedDatabase.IsNotNull())
					{
						afDestination.ServerName = selectedDatabase.PISystem.Name;
						afDestination.DatabaseName = selectedDatabase.Name;
						// The record, whether existing or newly built, is written through Update
						// with the chosen system and database names.
						Update(new List<Record> { afDestination });
					}
				}
			}
			catch (Exception ex)
			{
				ex.Log("Failed to select AF Database");
			}
		}
		#endregion
	}
}
