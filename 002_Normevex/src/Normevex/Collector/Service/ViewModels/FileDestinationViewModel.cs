/*
 * View model over AdapterDatabase records that handles two commands: changing the XC folder, and
 * extracting data from a rack. Changing the folder asks for yes/no confirmation when the current
 * folder already holds CMS database files. The extract path builds a default offline export rack
 * entry and lets the user edit it in a file settings dialog. On OK, it adds the rack
 * configuration, job and destination records to the store without any validation step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

using Normevex.Collector.Service.Windows;

namespace Normevex.Collector.Service.ViewModels
{
	public class FileDestinationViewModel : ViewModel<AdapterDatabase>
	{
		#region Constructors
		public FileDestinationViewModel(string nameId, IStore store, Func<AdapterDatabase, bool> where)
			: base(nameId, store, false, null, where)
		{
			UI.AddApplicationCommandBinding(NormevexCommands.ExtractDataFromRack, (id, args) => ExecuteExtractDataFromRack());
			UI.AddApplicationCommandBinding(NormevexCommands.ChangeXCFolder, (id, args) => ExecuteChangeXCFolder());
		}

		#endregion

		#region Methods

		/// <summary>
		/// Acts only when at least one item exists, treating the first item's DatabaseName as a
		/// folder path. Confirmation is asked only if that folder exists and contains a file with
		/// the CMS extension. For example, if the folder is missing, BrowseFolder is raised at
		/// once; answering No cancels it.
		/// </summary>
		protected void ExecuteChangeXCFolder()
		{
			bool doBrowse = true;
			if (this.Items.Any())
			{
				string dbName = ((AdapterDatabase)this.Items[0]).DatabaseName;
				if (Directory.Exists(dbName))
				{
					var enumerableFiles = Directory.EnumerateFiles(dbName, "*." + MediaBase.CMSDBExtension);
					if (enumerableFiles.Any())
					{
						StringBuilder msg = new StringBuilder();
						msg.AppendLine("ChangingXCFolderDescription".Translate());
						msg.AppendLine("ChangingXCFolderQuestion".Translate());

						string title = "ChangingXCFolderDialogHeading".Translate();
						MessageBoxResult response = MessageBox.Show(msg.ToString(), title,
																	MessageBoxButton.YesNo);
						if (response == MessageBoxResult.No)
						{
							doBrowse = false;
						}
					}
				}

				if (doBrowse)
				{
					UI.RaiseCommandHandlers(NormevexCommands.BrowseFolder, this.Items[0]);
				}
			}
		}

		/// <summary>
		/// Records are stored only if the user confirms the dialog; exceptions are logged.
		/// </summary>
		protected void ExecuteExtractDataFromRack()
		{
			try
			{
				RackBackfillConfigurationView rackEntry = CreateDefaultRecord();
				if (EditSettings(rackEntry))
				{
					this.UpdateExtractDataEntry(rackEntry);
				}
			}
			catch (Exception ex)
			{
				ex.Log("Failed to import file to PI");
			}
		}

		/// <summary>
		/// The three records are added together in one AddMany call.
		/// </summary>
		protected void UpdateExtractDataEntry(RackBackfillConfigurationView rackEntry)
		{
			IList<Record> records = new List<Record>();
			records.Add(rackEntry.RackConfig);
			records.Add(rackEntry.CollectionInfo);
			records.Add(rackEntry.Destination);
			Store.AddMany(records);
		}
		#endregion

		private bool EditSettings(RackBackfillConfigurationView rackEntry)
		{
			IFileSettingsEditor windowModel = UI.ShowDialog<IFileSettingsEditor>(rackEntry, false);
			bool areChanges = windowModel.OKed;
			return areChanges;
		}

		/// <summary>
		/// An XCView destination must exist in the store, since its Id is read directly; otherwise
		/// the thrown exception is caught and logged by ExecuteExtractDataFromRack. The new rack id
		/// links the job and the destination's ServerName, and the destination's DatabaseName holds
		/// the XCView record's Id.
		/// </summary>
		private RackBackfillConfigurationView CreateDefaultRecord()
		{
			Guid newId = Guid.NewGuid();
			AdapterDatabase fileDest1 = this.Store.All(new AdapterDatabase()).FirstOrDefault(dest => dest.DatabaseType == DatabaseType.XCView);
			RackBackfillConfigurationView rackEntry
				= new RackBackfillConfigurationView
					  {
						  RackConfig = new RackCollectionConfiguration
						  {
							  Id = newId,
							  RackRootName = string.Empty,
							  IPAddress = "DefaultIPAddress".Translate(),
							  DeviceType = "EXPORT",
							  Port = Normevex.Core.Service.Adapter.DeviceFactory.DefaultPort,
							  IsOfflineRack = true,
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
											DatabaseName = fileDest1.Id.ToString(),
											DatabaseType = DatabaseType.NormevexSoft,
											IsActive = true
										}
					  };
			return rackEntry;
		}
	}
}
