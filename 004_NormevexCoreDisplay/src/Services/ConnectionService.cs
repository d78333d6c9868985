/*
 * Presents many data providers to callers as one provider, and keeps two lists: general providers
 * and AF-specific providers. Single-value queries ask providers in list order and return the first
 * usable answer. List queries join every provider's results into one list. Operations that only AF
 * providers offer go to the first AF provider, with a default when there is none. The constructor
 * makes this instance the shared provider in Container and re-raises the providers' database and
 * attribute events. Connect closes active providers that point at a different server, database or
 * type, and then connects every provider.
 */
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF.Asset;
using OSIsoft.AF.UnitsOfMeasure;

namespace Normevex.CoreDisplay.Services
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using Normevex.Core.DataTranslator;

	/// <summary>
	/// Implements the aggregate side of both provider contracts, so callers can use it wherever a
	/// single IProviderEvents or IAFProvider is expected.
	/// </summary>
	public class ConnectionService : IProviderEvents, IAFProvider
	{
    /// <summary>
    /// Filled once in the constructor. Its order sets precedence: the first provider that returns a
    /// usable value wins.
    /// </summary>
    public List<IProvider> Providers { get; } = new List<IProvider>();
    /// <summary>
    /// Stays null until the first Connect call; ConnectionType reads it.
    /// </summary>
    private Database connectionInfo;
    /// <summary>
    /// Kept apart from Providers. Most AF-only operations use just the first entry, while unit
    /// lookups, GetAFElement and GetAFElements consult every entry.
    /// </summary>
    private readonly List<IAFProvider> afProviders = new List<IAFProvider>();

    public ConnectionService(IEnumerable<IProviderType> providers, IEnumerable<IProviderEventsType> providerEvents, IEnumerable<IAFProviderType> afProviders)
		{
      // Publishes this instance through the static Container, so code that gets its provider there
      // reaches all providers through this object.
      Container.Provider = this;

      Providers.AddRange(providers);      
      this.afProviders.AddRange(afProviders);

      foreach (var providerEv in providerEvents)
      {        
        // The injected event sources are cast to IProviderEvents, so an entry that doesn't
        // implement it throws InvalidCastException here and construction fails.
        var watch = (IProviderEvents)providerEv;
        // The private handlers re-raise these events from this object, so subscribers hear about
        // any provider's database without subscribing to each one.
        watch.DatabaseInitializedEvent += DatabaseInitializedEventHandler;
        watch.DatabaseClosedEvent += DatabaseClosedEventHandler;
      }
            
      foreach(var af in this.afProviders)
      {
        // Attribute updates from every AF provider are relayed through
        // AttributeUpdatedEventHandler, which raises them off the provider's thread.
        af.AttributeUpdatedEvent += AttributeUpdatedEventHandler;
      }
    }

    #region Interface IClientService

    public void Start()
    {
      // Returns at once; the providers' Start calls run inside a task created by
      // Task.Factory.StartNew, and nothing waits on that task or observes it.
      Task.Factory.StartNew(() => Providers.Each(p => p.Start()));
    }

    public Location GetElement(in Guid<IAsset> assetId)
    {
      // An in parameter can't be captured by a lambda, so it is copied to a local first; the same
      // pattern recurs in the other lambda-based methods with in parameters.
      var localAssetId = assetId;
      // Select is lazy, so FirstOrDefault stops at the first provider that returns non-null and
      // later providers are never asked. With no hit the result is null.
      return Providers.Select(p => p.GetElement(in localAssetId)).FirstOrDefault(e => e != null);
    }

    #endregion

    #region Interface IAFProvider

    public AFElement GetAFElement(in Guid<IAsset> assetId)
    {
      var localAssetId = assetId;
      return afProviders.Select(p => p.GetAFElement(in localAssetId)).FirstOrDefault(e => e != null);
    }
    
    #endregion

    #region Extension Providers

    public PropertyMap GetPropertyMap()
    {
			return Providers.Select(p => p.GetPropertyMap()).FirstOrDefault(e => e != null);
    }

    public CultureInfo GetCulture()
    {
      // Falls back to the current thread's culture when no AF provider is registered.
      return afProviders.Count > 0 ? afProviders.First().GetCulture() : CultureInfo.CurrentCulture;
    }

    /// <summary>
    /// False when there is no AF provider, without asking anything.
    /// </summary>
    public bool IsSupportedByAfSdk(float minVersionNeeded)
    {
      return afProviders.Count > 0 && afProviders.First().IsSupportedByAfSdk(minVersionNeeded);
    }

    public string GetAfSdkVersion()
    {
      return afProviders.Count > 0 ? afProviders.First().GetAfSdkVersion() : string.Empty;
    }

    public UOM GetUOMFromUnitId(Guid unitId)
    {
      return afProviders.Select(p => p.GetUOMFromUnitId(unitId)).FirstOrDefault(u => u != null);
    }

    public Unit GetUnitFromUOM(UOM uom)
    {
      return afProviders.Select(p => p.GetUnitFromUOM(uom)).FirstOrDefault(u => u != null);
    }

    public IList<Guid<IAsset>> GetGuids(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType)
    {
      var localRootAssetId = rootAssetId;
      // Results are concatenated in provider order without removing duplicates: if A returns [g1,
      // g2] and B returns [g3], the result is [g1, g2, g3]. With no providers it is an empty list.
      return Providers.Aggregate(new List<Guid<IAsset>>(), (l, p) => l.Append(p.GetGuids(in localRootAssetId, elementType)));
    }

    public bool IsTypeOf(Location location, NormevexAFElementType elementType)
    {
      // True as soon as any provider recognises the location; Any stops at the first match.
      return Providers.Any(p => p.IsTypeOf(location, elementType));
    }
        
    public bool IsTypeOf(AFElement element, NormevexAFElementType elementType)
    {
      // Only general providers that also implement IAFProvider take part here; the afProviders
      // list is not consulted.
      return Providers.OfType<IAFProvider>().Any(p => p.IsTypeOf(element, elementType));
    }

    public object GetATemplate(NormevexAFElementType elementType)
    {
      // Count can't be negative, so this is simply the empty-list check.
      if(afProviders.Count <= 0)
      {
        return null;
      }

      return afProviders.First().GetATemplate(elementType);
    }

    /// <summary>
    /// Returns a template based on its name.
    /// </summary>
    public object GetATemplate(string templateName)
    {
      if (afProviders.Count <= 0)
      {
        return null;
      }

      return afProviders.First().GetATemplate(templateName);
    }

    public object GetACategory(NormevexAFElementType elementType)
    {
      if(afProviders.Count <= 0)
      {
        return null;
      }

      return afProviders.First().GetACategory(elementType);
    }

    public IList<Location> GetAncestors(Location childElement)
    {
      // Joins ancestor lists from every provider, in provider order.
      return Providers.Aggregate(new List<Location>(), (l, p) => l.Append(p.GetAncestors(childElement)));
    }

    public IList<Location> GetChildren(Location parentElement)
    {
      return Providers.Aggregate(new List<Location>(), (l, p) => l.Append(p.GetChildren(parentElement)));
    }

    public string GetPath(in Guid<IAsset> ancestorAssetId, in Guid<IAsset> leafAssetId)
    {
      var localAncestorAssetId = ancestorAssetId;
      var localLeafAssetId = leafAssetId;
      // Empty strings count as not found. When no provider returns a non-empty path, the result is
      // string.Empty, never null.
      return Providers.Select(p => p.GetPath(in localAncestorAssetId, in localLeafAssetId))
                      .FirstOrDefault(p => p.IsNotNullOrEmpty()) ?? string.Empty;
    }

    public object GetUnitOfMeasurement(string unitName, string unitDescription)
    {
			return Providers.Select(p => p.GetUnitOfMeasurement(unitName, unitDescription)).FirstOrDefault(uom => uom != null);
    }

    public Tuple<object, object> GetServerAndDatabase()
    {
      // With no AF provider, the caller gets a tuple whose two items are both null.
      return afProviders.Count > 0 ? afProviders.First().GetServerAndDatabase() : Tuple.Create<object, object>(null, null);
    }

    public bool SetDatabase(string serverName, string databaseName)
    {
      // False without any call when no AF provider exists; otherwise it is the first AF provider's
      // result.
      return afProviders.Count > 0 && (afProviders.First().SetDatabase(serverName, databaseName));
    }

    public bool ReInitialize()
    {
      return afProviders.Count > 0 && afProviders.First().ReInitialize();
    }

    public bool ElementAndUnitInSameClass(string unitName, string unitDescription, in Guid<IAsset> assetId, string uomAttribute)
    {
      var localAssetId = assetId;
      // True if any provider reports that the element and the unit share a class.
      return Providers.Any(p => p.ElementAndUnitInSameClass(unitName, unitDescription, in localAssetId, uomAttribute));
    }

    public Location GetElement(string path)
    {
      return Providers.Select(p => p.GetElement(path)).FirstOrDefault(elem => elem != null);
    }

    #endregion

    #region Providers Events

    public event Action DatabaseInitializedEvent;
    public event Action DatabaseClosedEvent;
    public event Action<Guid> AttributeUpdatedEvent; //Fired for AttributeUpdate or AttributeValueUpdate and contains the ElementId

    /// <summary>
    /// Lets code raise DatabaseInitializedEvent directly, just as the handler does when a provider
    /// raises it.
    /// </summary>
    public void DatabaseInitialized()
    {
      DatabaseInitializedEvent?.Invoke();
    }

    public void DatabaseClosed()
    {
      DatabaseClosedEvent?.Invoke();
    }

    public void RegisterEvents(IService serviceEvents)
    {
      // Hands registration to the given service; this class adds nothing.
      serviceEvents.Register();
    }

    public void HeartBeat()
    {
    }

    private void DatabaseInitializedEventHandler()
    {
      DatabaseInitializedEvent?.Invoke();
    }
    private void DatabaseClosedEventHandler()
    {
      DatabaseClosedEvent?.Invoke();
    }
    private void AttributeUpdatedEventHandler(Guid assetId)
    {
      // Subscribers run on a task, not on the provider's thread, so a slow handler doesn't hold up
      // the provider. Handlers may therefore run concurrently and in any order relative to one
      // another.
      Task.Factory.StartNew(() => { AttributeUpdatedEvent?.Invoke(assetId); });
    }
      
      
      #endregion

    #region IProvider

    #region IClientService

    public DateTime GetServerTime()
    {
      // Converts the provider's UTC time into this machine's local time zone.
      return GetServerTimeUniversal().ToLocalTime();
    }

    public DateTime GetServerTimeUniversal()
    {
      var ret = DateTime.UtcNow; //If there is no provider is somehow active, it will serve lt system utc time
      if(Providers.Count > 0)
      {
        // Only an active provider's clock is used. The first active one in list order wins.
        var activeProvider = Providers.FirstOrDefault( pro => pro.IsActive());
        if(activeProvider != null)
        {
          ret = activeProvider.GetServerTimeUniversal(); 
        }
      }
      return ret;
    }

		public int GetVersion()
		{
			// Stays 0 when no provider is active.
			var ret = 0;
			if (Providers.Count > 0)
			{
				var activeProvider = Providers.FirstOrDefault(pro => pro.IsActive());
				if (activeProvider != null)
				{
					ret = activeProvider.GetVersion();
				}
			}
			return ret;
		}

    #endregion

    #region IAttributeProvider

		public object GetAttributeValue(in Guid<IAsset> assetId, string attributeString, DateTime timestamp, object uom = null, bool getRaw = false, IBufferedDataRetrieval dataSource = null)
	  {
	    var localAssetId = assetId;
	    // The first non-null value wins; uom, timestamp and getRaw are passed to each provider
	    // unchanged.
	    return Providers.Select(p => p.GetAttributeValue(in localAssetId, attributeString, timestamp, uom, getRaw, null)).FirstOrDefault(val => val != null);
	  }

    public bool SetAttributeValue(in Guid<IAsset> assetId, string attributeString, object attributeValue, AttributeDataReferenceType dataReferenceType, string uom = "")
    {
      // No lambda is involved, so the in parameter is passed on without a local copy.
      return afProviders.Count > 0 && afProviders.First().SetAttributeValue(in assetId, attributeString, attributeValue, dataReferenceType, uom);
    }

    public object GetPreferred(in Guid<IAsset> id, string attribute, PreferenceType prefType)
    {
      var localId = id;
      // Every provider is asked, unlike the lazy first-match queries, because the choice below
      // needs all the answers.
      IList<object> prefList = Providers.Aggregate((IList<object>)new List<object>(), (l, p) => l.Append(p.GetPreferred(in localId, attribute, prefType)));
      // A collection counts only if it is non-empty, and any other value only if it is non-null.
      // Else the first entry is returned as it is. Example: A gives an empty list and B gives "x",
      // so the result is "x". If A gives an empty list and B gives null, the result is A's empty
      // list.
      return prefList.FirstOrDefault(pref => (pref is System.Collections.ICollection collection ? collection.Count > 0 : pref != null)) ?? prefList.FirstOrDefault();
    }

    public object ResolvePath(IParent owner, string path, string desiredUOM)
    {
      return Providers.Select(p => p.ResolvePath(owner, path, desiredUOM)).FirstOrDefault(obj => obj != null);
    }

    #endregion

    #region ProviderBase

    public Guid<IAsset> GetParent(in Guid<IAsset> assetId)
    {
      var localAssetId = assetId;
      // A result equal to Guid<IAsset>.Empty means the provider doesn't know the asset, so it is
      // skipped.
      return Providers.Select(p => p.GetParent(in localAssetId)).FirstOrDefault(id => !Guid<IAsset>.Empty.Equals(id));
    }
    
    public string GetPath(in Guid<IAsset> assetId, bool withoutDatabaseName = false)
    {
      var localAssetId = assetId;
      return Providers.Select(p => p.GetPath(in localAssetId, withoutDatabaseName)).FirstOrDefault(path => path.IsNotNullOrEmpty()) ?? string.Empty;
    }

    public IList<Location> GetElements(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType)
    {
      var localRootAssetId = rootAssetId;
      return Providers.Aggregate(new List<Location>(), (l, p) => l.Append(p.GetElements(in localRootAssetId, elementType)));
    }

    public IList<Location> GetElements(in Guid<IAsset> rootAssetId, string categoryOfInterest)
    {
      var localRootAssetId = rootAssetId;
      return Providers.Aggregate(new List<Location>(), (l, p) => l.Append(p.GetElements(in localRootAssetId, categoryOfInterest)));
    }

    public IList<object> GetAFElements(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType)
    {
      var localRootAssetId = rootAssetId;
      // Unlike most AF calls, this one gathers results from every AF provider, not just the first.
      return afProviders.Aggregate(new List<object>(), (l, p) => l.Append(p.GetAFElements(in localRootAssetId, elementType)));
    }

    public string GetName(in Guid<IAsset> assetId)
    {
      var localAssetId = assetId;
      return Providers.Select(p => p.GetName(in localAssetId)).FirstOrDefault(name => name.IsNotNullOrEmpty()) ?? string.Empty;
    }

    public string GetMachineOrder(in Guid<IAsset> assetId)
    {
      var localAssetId = assetId;
      return Providers.Select(p => p.GetMachineOrder(in localAssetId)).FirstOrDefault(name => name.IsNotNullOrEmpty()) ?? string.Empty;
    }

    public Guid<IAsset> GetId(object element)
    {
      return Providers.Select(p => p.GetId(element)).FirstOrDefault(id => !Guid<IAsset>.Empty.Equals(id));
    }

    public bool IsActive()
    {
      // True if at least one provider is active.
      return Providers.Any(pro => pro.IsActive());
    }

    /// <summary>
    /// Fixed at false, whatever the providers support.
    /// </summary>
    public bool CanSupportBandpass => false; 

    public void Close()
    {
      Providers.Each(pro => pro.Close());
    }

    /// <summary>
    /// Connect to the database with the specified connection info.
    /// </summary>
    /// <param name="newConnectionInfo"></param>
    public bool Connect(Database newConnectionInfo)
    {
      bool result = false;
      // Stored before any provider is touched, so ConnectionType reflects the new settings even if
      // no provider connects.
      connectionInfo = newConnectionInfo;

      //Test whether we need to close and reconnect
      Providers.Each(pro =>
      {
        string srvrName = pro.GetServerName();
        string dbName = pro.GetDatabaseName();
        DatabaseType type = pro.GetSupportedType();            
        // Only active providers are compared. Server and database names are compared ignoring
        // case, so an active "SRV1"/"db" provider stays open for "srv1"/"DB" of the same type, but
        // is closed for database "Other" or a different type.
        if(pro.IsActive())
        {
          if(string.Compare(newConnectionInfo.ServerName, srvrName, true) != 0
          || string.Compare(newConnectionInfo.DatabaseName, dbName, true) != 0
          || newConnectionInfo.Type != type)
          {
            //Type,Server or Database have been updated, close the connection and restablish a new one
            pro.Close();
          }
        }
      });
      //(Re)establish the connection
      Providers.Each(pro => { if (pro.Connect(newConnectionInfo)) { result = true; } });

      return result;
    }

    /// <summary>
    /// Get the databasename
    /// </summary>
    public string GetDatabaseName()
    {
      // First non-empty name in provider order, else string.Empty.
      return Providers.Select(p => p.GetDatabaseName()).FirstOrDefault(path => path.IsNotNullOrEmpty()) ?? string.Empty;
    }

    /// <summary>
    /// Get the Servername
    /// </summary>
    public string GetServerName()
    {
      return Providers.Select(p => p.GetServerName()).FirstOrDefault(path => path.IsNotNullOrEmpty()) ?? string.Empty;
    }

    /// <summary>
    /// Get the type this provider supports
    /// </summary>
    public DatabaseType GetSupportedType()
    {
      // Stays Undefined when no provider is active.
      DatabaseType ret = DatabaseType.Undefined;
      if(Providers.Count > 0)
      {
        var activeProvider = Providers.FirstOrDefault(pro => pro.IsActive());
        if(activeProvider != null)
        {
          ret = activeProvider.GetSupportedType();
        }
      }
      return ret;
    }

    #endregion

    #region IAttributeProvider

    public AssetAttribute GetAttribute(in Guid<IAsset> assetId, string attributeName)
    {
      var localAssetId = assetId;
      // First provider returning a non-null attribute wins.
      return Providers.Select(p => p.GetAttribute(in localAssetId, attributeName)).FirstOrDefault(val => val != null);
    }

    public IList<AssetAttribute> GetAttributes(in Guid<IAsset> assetId, bool returnAll = false, string subAttributeTree = "")
    {
      var localAssetId = assetId;
      // Attributes from all providers, concatenated in provider order.
      return Providers.Aggregate(new List<AssetAttribute>(), (l, p) => l.Append(p.GetAttributes(in localAssetId, returnAll, subAttributeTree)));
    }

    public void SetAttribute(AssetAttribute attribute)
    {
      // Every provider receives the attribute, not just the first.
      Providers.Each(pro => { pro.SetAttribute(attribute); });
    }

    public Guid CreateAttribute(in Guid<IAsset> assetId, string attributeName, Guid unitId, string category = "")
    {
      // Guid.Empty signals that no AF provider was available to create the attribute.
      return afProviders.Count > 0 ? afProviders.First().CreateAttribute(in assetId, attributeName, unitId, category) : Guid.Empty;
    }

    public void CreateSubAttribute(in Guid<IAsset> assetId, Guid attributeId, string subAttributeName, object attributeValue, object typeQualifier = null, string category = "")
    {
      // Does nothing when no AF provider exists.
      if (afProviders.Count > 0) afProviders.First().CreateSubAttribute(in assetId, attributeId, subAttributeName, attributeValue, typeQualifier, category);
    }

    public void CheckIn(in Guid<IAsset> assetId)
    {
      if (afProviders.Count > 0) afProviders.First().CheckIn(in assetId);
    }

    #endregion

    #region DatabaseServices

    /// <summary>
	  /// Initializes the first start up, loading existing database parts to the Asset Database location abstraction as the first elements.
	  /// </summary>
    public IList<Location> InitializeDatabase()
    {
      // Each provider's initial locations are joined into one list, in provider order.
      return Providers.Aggregate(new List<Location>(), (l, p) => l.Append(p.InitializeDatabase()));
    }

		#endregion

    #endregion

    public ConnectionType ConnectionType 
    { 
      get 
      {
        // Before the first Connect call there is no connection info, so NONE is reported.
        if(connectionInfo == null)
        {
					return ConnectionType.NONE;
        }

        // After a Connect call, the type comes from the last Database passed in.
        return connectionInfo.GetConnectionType(); 
      } 
    }
  }
}
