/*
 * Backs the database "Open" menu: OpenItems is rebuilt from the connection view model's items on
 * every read, and RemoteConnections from the preference store. Changes to connection items, or
 * store records that are bookmark locations or databases, raise an OpenItems notification so the
 * view re-reads it. Selecting an item passes it to the recent-databases view model and refreshes
 * RemoteConnections. LoadData and ClearData switch both child view models on and off together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.ViewModels
{
	/// <summary>
	/// ViewModel to display and open Locations, Databases, Location node history elements 
	/// and Location Bookmark elements
	/// </summary>
	public class OpenMenuViewModel : ViewModel
	{
		public OpenMenuViewModel( ConnectionViewModel databaseConnections, RecentDatabaseViewModel recentDatabases, IStore preferenceStore)
		{
			NameId = "OpenMenu";

			DatabaseConnections = databaseConnections;
			DatabaseConnections.PropertyChanged += DatabaseConnectionItemsChanged;

			RecentDatabases = recentDatabases;

			if (preferenceStore != null)
			{
				preferenceStore.Updated += LocationStoreUpdated;
				preferenceStore.Added += LocationStoreUpdated;
				preferenceStore.Deleted += LocationStoreUpdated;
			}

			prefStore = preferenceStore;
		}

		private void DatabaseConnectionItemsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Items")
			{
				Notify("OpenItems");
			}
		}

		private void LocationStoreUpdated( IEnumerable<Record> records)
		{
			// Other record types are ignored, and an empty batch raises no notification.
			var locationRecs = records.Where( rec => (rec as Location)?.IsBookmarkLocation == true || rec is Database);
			if (locationRecs.Any())
			{
				Notify("OpenItems");
			}
		}

		public ConnectionViewModel DatabaseConnections { get; set; }

		public RecentDatabaseViewModel RecentDatabases { get; set; }

		public ObservableCollection<Database> RemoteConnections
		{
			get
			{
				ObservableCollection<Database> remoteConnections = new ObservableCollection<Database>();

				// With no store or no selection the result stays empty; a database qualifies when
				// its connection string, cut at the last slash, equals the selected item's full
				// connection string.
				if (prefStore != null && selectedItem != null)
				{
					// Remove embeded database names from connection string as we are just matching just stuff before the database name to find
					// any remote databases located within the same space
					remoteConnections.Append(prefStore.All(new Database())
						.Where(db => db.IsRemoteData && String.Compare(GetBaseConnection(db.ConnectionString), selectedItem.ConnectionString) == 0));
				}

				return remoteConnections;
			}
			// Both getters build a new collection on each read, so assigned values are discarded.
			set { }
		}

		private string GetBaseConnection(string connectionString)
		{
			string retValue = connectionString;

			// For "host:5432/sales" the slash is at index 9, giving "host:5432"; a string with no
			// slash, or only a leading one, is returned unchanged.
			int lastSlash = connectionString.LastIndexOf("/");
			if (lastSlash > 0)
			{
				retValue = connectionString.Substring(0, lastSlash);
			}

			return retValue;
		}

		public ObservableCollection<Database> OpenItems
		{
			get
			{
				var records = DatabaseConnections.Items.ToList().ConvertAll(rec => rec as Database);

				// Duplicates are merged with a case-insensitive server name; the first of each
				// group is kept, then sorted by database name.
				var combined = records.GroupBy(x => new { x.Type, ServerName = x.ServerName.ToLower(), x.DatabaseName, x.ConnectionString })
													 .Select(g => g.First())
													 .OrderBy(d => d.DatabaseName);

				// Placeholder entry with an empty type, placed ahead of the real databases.
				var databaseAdd = new Database
				{
					DatabaseName = "DatabaseAdd",
					Type = DatabaseType.Empty
				};

				// Put database add entry at start so they appear at top after user clicks on "Open"
				ObservableCollection<Database> items = new ObservableCollection<Database>(databaseAdd.ToEnumerable().Concat(combined));

				return items;
			}
			set { }
		}

		private Database selectedItem;
		public Database SelectedItem
		{
			get
			{
				return selectedItem;
			}
			set
			{
				// Set returns true only when the value actually changes, so reselecting the same
				// item triggers nothing.
				if (Set(ref selectedItem, value))
				{
					RecentDatabases.SelectedConnection = value;

					Notify("RemoteConnections");
				}
			}
		}

		protected override void ClearData()
		{
			DatabaseConnections.Active = false;
			RecentDatabases.Active = false;
		}

		protected override void LoadData()
		{
			DatabaseConnections.Active = true;
			RecentDatabases.Active = true;
		}

		readonly IStore prefStore;
	}
}
