using System;
using System.IO;
using System.Linq;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core.Model;
using System.Collections.Generic;


namespace Normevex.Client.CMS.ViewModels.Connectors
{
	/// <summary>
	/// Default connector with no connection behaviour of its own; subclasses override the connector
	/// members and IsAssetSupported, and it also holds the commit list checked before closing.
	/// </summary>
	public class DatabaseConnectorTypeBase : IConnectorType
	{
		public DatabaseConnectorTypeBase( IEnumerable<IProviderCommit> connServiceCommits )
		{
			connServiceCommits.IsNull().Throws<NullReferenceException>( "Did not provide provider commit list" );
			// Null entries are dropped here, so the list keeps only non-null commits and the
			// commiter.IsNull() check below never turns true.
			this.connServiceCommits = connServiceCommits.Where( pc => pc.IsNotNull() ).ToList();
		}

		public bool CheckCommitSaving( bool prompt )
		{
			// Starts false, so with no commits registered this returns false.
			var anyChoseToProceed = false;
			var userChoseToProceed = false;
			foreach ( var commiter in connServiceCommits ) {
				// The check runs through UI.Update because it may prompt the user; the captured
				// local is read straight after, so the result is only seen if that call runs the
				// action before returning.
				UI.Update( () => userChoseToProceed = commiter.IsNull() || commiter.CheckNeedsSaving( prompt, commiter.NeedsReprocessing ) );
				// Or-ed across all commits: one proceed answer makes the whole result true, and
				// every commit is still asked, not just until the first true.
				anyChoseToProceed |= userChoseToProceed;
			}
			return anyChoseToProceed;
		}

		///<summary>
		///	Creates a Database proxy used to pass to a IConnectorType to do the proper connection steps that is required by the chosen connector
		///</summary>
		public static Database CreateDatabaseProxy( string server, string database, string domainName, string userName, string connectionString, DatabaseType type )
		{
			// Always gets a fresh Id and starts inactive; the connector decides later whether it
			// becomes active.
			return new Database {
									Id = Guid.NewGuid(),
									ServerName = server,
									DatabaseName = database,
									Type = type,
									ConnectionString = connectionString,
									DomainName = domainName,
									UserName = userName,
									IsActive = false
								};
		}

		/// <summary>
		/// Base version supports nothing, so UpdateAssetInformation adds or updates no location
		/// unless a subclass overrides this.
		/// </summary>
		protected virtual Boolean IsAssetSupported( Location diagramLoc )
		{
			return false;
		}

		/// <summary>
		/// Compares the provided Assets' child locations with what's stored in the settings storage and commits any differences.
		/// </summary>
		/// <param name="provider">The AsssetQueryProvider instance for the Asset.</param>
		/// <param name="prefStore">The settings storage.</param>
		protected void UpdateAssetInformation( IProvider provider, IStore prefStore )
		{
			var dbName = provider.GetDatabaseName();
			var serverName = provider.GetServerName();
			var dbType = provider.GetSupportedType();
			var assetsToAdd = new List<Location>();
			var assetsToUpdate = new List<Location>();
			var source_diagrams = provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.CMS_DIAGRAM);
			// Only diagrams with an empty Path count as top level; the root's children are
			// compared against these names.
			var firstLevelSources = source_diagrams.Where( diagram => diagram.Path == string.Empty ).ToList();
			var roots = provider.GetElements( Guid<IAsset>.Empty, NormevexAFElementType.CMS_INDEX );
			// Null when the source has no index element, which skips the child pass below.
			var root = roots.Coalesce( r => r.FirstOrDefault(), null );

			if ( root.IsNotNull() && IsAssetSupported( root ) ) {
				var assetChildren = provider.GetChildren( root );
				// Children are only scanned when the counts differ; with equal counts a renamed
				// child is not added here.
				if ( firstLevelSources.Count != assetChildren.Count )
					assetChildren.Each( child => {
						// A child is added only if it has a name and no top-level diagram shares
						// that name; it takes its connection details from the root.
						if ( child.Name.IsNotNullOrEmpty() && firstLevelSources.All( diagram => child.Name != diagram.Name ) )
							assetsToAdd.Add( new Location {
								Id = Guid.NewGuid(),
								AssetId = child.AssetId,
								AssetType = NormevexAFElementType.CMS_DIAGRAM,
								Server = root.Server,
								Database = root.Database,
								DBType = root.DBType,
								ConnectionString = root.ConnectionString,
								UserName = root.UserName,
								Name = child.Name,
								RemoteUserName = root.RemoteUserName
							} );
					} );
			}

			// Server and database match ignoring case, so stored locations differing only in
			// letter case still count as this source.
			var locs = prefStore.All( new Location() ).Where( loc => loc.AssetType == NormevexAFElementType.CMS_DIAGRAM &&
															 String.Compare( loc.Server, serverName, true ) == 0 &&
															 String.Compare( loc.Database, dbName, true ) == 0 &&
															 loc.DBType == dbType
															  ).ToList();

			// Bookmark locations are never removed, even when their diagram is gone from the
			// source.
			var removeLocs = locs.Where( preference_location => !preference_location.IsBookmarkLocation && !source_diagrams.Any( loc => loc.AssetId == preference_location.AssetId ) ).ToList();

			foreach ( var diagram_assetloc in source_diagrams ) {
				if ( IsAssetSupported( diagram_assetloc ) ) {
					var asset = diagram_assetloc.Clone<Location>();
					if ( asset.IsNotNull() ) {
						// Matched on AssetId plus server, database and type, so the same asset
						// from another server is treated as new.
						var db_match = prefStore.All( new Location() ).FirstOrDefault( loc => loc.AssetId == asset.AssetId &&
																		  String.Compare( loc.Server, asset.Server, true ) == 0 &&
																		  String.Compare( loc.Database, asset.Database, true ) == 0 && loc.DBType == asset.DBType );
						asset.AssetType = NormevexAFElementType.CMS_DIAGRAM;

						if ( db_match.IsNull() ) {
							assetsToAdd.Add( asset );
						} else if ( String.Compare( db_match.Name, asset.Name, true ) != 0 ) {
							db_match.Name = asset.Name;
							db_match.ConnectionString = asset.ConnectionString;
							assetsToUpdate.Add( db_match );
						}
					}
				}
			}

			// All adds, updates and removals go in one store transaction, and the store is not
			// touched when nothing changed.
			if ( assetsToAdd.Any() || assetsToUpdate.Any() || removeLocs.Any() )
				prefStore.Transaction( assetsToAdd, assetsToUpdate, removeLocs );
		}

		#region IConnectorType Members

		/// <summary>
		/// See if the database object can be parsed by a particular connector
		/// </summary>
		/// <param name="dbType">The database to check</param>
		/// <returns>True if yes, false if no</returns>
		public virtual Boolean IsConnectionType( Database dbType )
		{
			return false;
		}

		/// <summary>
		/// Prompts the user to connect to a database source
		/// </summary>
		public virtual Database PromptConnection( Database dbPrompt, Boolean forcePrompt )
		{
			return null;
		}

		/// <summary>
		/// Removes a database connection
		/// </summary>
		public virtual void RemoveConnection( Database dbToDelete )
		{
		}

		/// <summary>
		/// Closes the connector
		/// </summary>
		public virtual void Close()
		{
		}

		#endregion

		/// <summary>
		/// This is the list of services and databases that
		/// will require a saving check when the program closes
		/// </summary>
		private IEnumerable<IProviderCommit> connServiceCommits;
	}
}
