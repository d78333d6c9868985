using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.ViewModels.Connectors
{
	/// <summary>
	/// Connects the provider to a database and keeps the connection records in the configuration
	/// store; the connector types prompt for a connection the provider could not open.
	/// </summary>
	public class DatabaseConnector : IConnector
	{
		private readonly IProvider provider;
		private readonly IStore configurationStore;
		private readonly List<IConnectorType> connectorTypes;

		public DatabaseConnector(IProvider provider, IStore configurationStore, IEnumerable<IConnectorType> connectorTypes)
		{
			this.provider = provider;
			this.configurationStore = configurationStore;
			this.connectorTypes = connectorTypes.ToList();
		}

		#region IConnector Members

		/// <summary>
		/// Connects to the given database; returns the active connection record, or null when no
		/// connection was made.
		/// </summary>
		public Database TryConnectToDatabase(string server, string databaseName, string domainName, string userName, string connectionString, DatabaseType type)
		{
			var database = DatabaseConnectorTypeBase.CreateDatabaseProxy(server, databaseName, domainName, userName, connectionString, type);
			var connections = configurationStore.All(new Database()).ToList();
			var known = connections.FirstOrDefault(db => String.Compare(db.ServerName, server, true) == 0 &&
			                                             String.Compare(db.DatabaseName, databaseName, true) == 0 && db.Type == type);
			if (known.IsNotNull())
			{
				database.Id = known.Id;
			}

			if (!provider.Connect(database))
			{
				var connectorType = connectorTypes.FirstOrDefault(t => t.IsConnectionType(database));
				database = connectorType.IsNull() ? null : connectorType.PromptConnection(database, true);
				if (database.IsNull() || !provider.Connect(database))
				{
					return null;
				}
			}

			database.ConnectionStatus = DatabaseConnectionStatus.Connected;
			database.IsActive = true;
			var updates = connections.Where(db => db.IsActive && db.Id != database.Id).ToList();
			updates.Each(db => db.IsActive = false);
			var isKnown = connections.Any(db => db.Id == database.Id);
			if (isKnown)
			{
				updates.Add(database);
			}

			configurationStore.Transaction(isKnown ? new List<Record>() : new List<Record> { database }, updates.Cast<Record>(), new List<Record>());
			return database;
		}

		/// <summary>
		/// Asks every connector type for its pending changes; true when closing may proceed.
		/// </summary>
		public bool CheckProviderCommitSavings(bool prompt)
		{
			return connectorTypes.Aggregate(false, (proceed, t) => t.CheckCommitSaving(prompt) | proceed);
		}

		#endregion
	}
}
