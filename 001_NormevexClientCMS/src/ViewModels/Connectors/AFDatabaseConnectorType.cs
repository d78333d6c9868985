using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF;
using OSIsoft.AF.UI;

namespace Normevex.Client.CMS.ViewModels.Connectors
{
	/// <summary>
	/// Connects to a PI AF database: the database chosen in the AF database dialog becomes the
	/// application's context, and the diagrams of a connected database are kept among the
	/// preference locations.
	/// </summary>
	public class AFDatabaseConnectorType : DatabaseConnectorTypeBase
	{
		private readonly IStore preferenceStore;

		public AFDatabaseConnectorType(IStore prefStore, IAFProvider provider, IProviderEvents providerEvents, IEnumerable<IProviderCommit> connServiceCommits)
			: base(connServiceCommits)
		{
			preferenceStore = prefStore;
			UI.AddApplicationCommandBinding(Commands.CmsCommands.SelectAfDatabase, (id, args) => SelectDatabase(), null);
			providerEvents.DatabaseInitializedEvent += () => UpdateAssetInformation(provider, preferenceStore);
		}

		private static void SelectDatabase()
		{
			AFDatabase selected = null;
			UI.Update(() => selected = AFOperations.SelectDatabase(UI.MainControl as IWin32Window, null, null), string.Empty, DispatcherPriority.Normal);

			// A cancelled dialog leaves the context as it is.
			if (selected != null)
			{
				var database = CreateDatabaseProxy(selected.PISystem.Name, selected.Name, string.Empty, string.Empty, string.Empty, DatabaseType.AF);
				UI.RaiseExternalCommand(NormevexCommands.ApplicationContextChanged, Guid.NewGuid(), database);
			}
		}

		public override bool IsConnectionType(Database dbType)
		{
			return dbType.Type == DatabaseType.AF;
		}

		/// <summary>
		/// AF connects with the user's own account, so nothing is asked.
		/// </summary>
		public override Database PromptConnection(Database dbPrompt, bool forcePrompt)
		{
			return dbPrompt;
		}

		public override void RemoveConnection(Database dbToDelete)
		{
			var locations = preferenceStore.All(new Location()).Where(loc => string.Compare(loc.Server, dbToDelete.ServerName, true) == 0
				&& string.Compare(loc.Database, dbToDelete.DatabaseName, true) == 0 && loc.DBType == DatabaseType.AF && !loc.IsBookmarkLocation).ToList();
			if (locations.Any())
			{
				preferenceStore.DeleteMany(locations);
			}
		}

		protected override bool IsAssetSupported(Location diagramLoc)
		{
			return diagramLoc != null && diagramLoc.DBType == DatabaseType.AF;
		}
	}
}
