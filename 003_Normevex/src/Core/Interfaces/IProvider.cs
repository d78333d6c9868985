using System;
using System.Collections.Generic;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Definition of the methods a provider must implement.
    /// </summary>
    public interface IProvider : IClientService, IAttributeProvider
    {
        /// <summary>
        /// Connect to the provided database / server.
        /// </summary>
        /// <param name="connectionInfo">database to connect to</param>
        /// <returns>true if connection was successful</returns>
        bool Connect(Database connectionInfo);

        /// <summary>
        /// Retrieve the type of connection the provider connected with.
        /// </summary>
        ConnectionType ConnectionType { get; }

        /// <summary>
        /// Indicate whether the provider supports fetching bandpass data
        /// </summary>
        bool CanSupportBandpass { get; }

        /// <summary>
        /// Close the connection to the database.
        /// </summary>
        void Close();

        /// <summary>
        /// Retrieve a specific element from the database.
        /// </summary>
        /// <param name="path">path to the element</param>
        /// <returns>element represented at the path provided</returns>
        Location GetElement(string path);

        /// <summary>
        /// Retrieve a specific element from the database.
        /// </summary>
        /// <param name="assetId">asset id </param>
        /// <returns>element represented at the path provided</returns>
        Location GetElement(in Guid<IAsset> assetId);
        /// <summary>
        /// Retrieve all elements of the provided type from the root element
        /// </summary>
        /// <param name="rootAssetId">Asset to start at</param>
        /// <param name="elementType">Type to look for</param>
        /// <returns>list of all elements of the provided</returns>
        IList<Location> GetElements(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType);

        /// <summary>
        /// Retrieve all elements of the category of interest from the root element
        /// </summary>
        /// <param name="rootAssetId">Asset to start at</param>
        /// <param name="categoryOfInterest">Category to look for</param>
        /// <returns>list of all elements of the provided category</returns>
        IList<Location> GetElements(in Guid<IAsset> rootAssetId, string categoryOfInterest);

        /// <summary>
        /// Get the root elements of the Database.
        /// </summary>
        /// <returns>list of elements representing the root level of the database</returns>
        IList<Location> InitializeDatabase();

        /// <summary>
        /// Queries the provided element and determines whether it is the type provided.  
        /// </summary>
        /// <param name="location">element of data to check</param>
        /// <param name="elementType">type of element it claims to be</param>
        /// <returns>true if the provided element is the type provider</returns>
        bool IsTypeOf(Location location, NormevexAFElementType elementType);

        /// <summary>
        /// Retrieve the ancestors of the current element.
        /// </summary>
        /// <param name="childElement">Element to get ancestors</param>
        /// <returns>list of ancestors of the current element</returns>
        IList<Location> GetAncestors(Location childElement);

        /// <summary>
        /// Retrieve the parent of the element id passed in
        /// </summary>
        /// <param name="assetId">AssetId of the element to find the parent for</param>
        /// <returns>The parent assetId of the provided element id</returns>
        Guid<IAsset> GetParent(in Guid<IAsset> assetId);

        /// <summary>
        /// Retrieve the children of the current element
        /// </summary>
        /// <param name="parentElement">Element to get the children of</param>
        /// <returns>the children of the current element</returns>
        IList<Location> GetChildren(Location parentElement);

        /// <summary>
        /// Access the path of the element based on the element id
        /// </summary>
        /// <param name="assetId">assetID to query</param>
        /// <param name="withoutDatabaseName">should the database name be removed</param>
        /// <returns>The path of the element</returns>
        string GetPath(in Guid<IAsset> assetId, bool withoutDatabaseName = false);

        /// <summary>
        /// Access the name of the element based on the element id
        /// </summary>
        /// <param name="assetId">assetID to query</param>
        /// <returns>The name of the element</returns>
        string GetName(in Guid<IAsset> assetId);

        /// <summary>
        /// Retrieve the element name, handling ordering.
        /// Pumps, fans, etc are named '1A', '2A.  Letter is the machine order, need to sort on number
        /// </summary>
        /// <param name="assetId">assetID to query</param>
        /// <returns>The extracted machine order string</returns>
        string GetMachineOrder(in Guid<IAsset> assetId);

        /// <summary>
        /// Retrieve a unique id for the element based on the provider type
        /// with the associated element. 
        /// </summary> 
        /// <param name="element">platform specific element to return its guid</param>
        /// <returns>unique guid tied to the element</returns>
        Guid<IAsset> GetId(object element);

        /// <summary>
        /// Returns an untyped unit object, so callers must cast to the provider's own unit type.
        /// </summary>
        object GetUnitOfMeasurement(string unitName, string unitDescription);

        /// <summary>
        /// Checks that the named unit and the unit held in the element's UOMAttribute belong to the
        /// same class, so values can be converted.
        /// </summary>
        bool ElementAndUnitInSameClass(string unitName, string unitDescription, in Guid<IAsset> assetId, string UOMAttribute);

        /// <summary>
        /// Retrieve the server time in local time
        /// </summary>
        DateTime GetServerTime();

        /// <summary>
        /// Retrieve the server time in universal time
        /// </summary>
        DateTime GetServerTimeUniversal();

        /// <summary>
        /// Retrieve the name of the database currently accessed
        /// </summary>
        string GetDatabaseName();

        /// <summary>
        /// Retrieve the machine of the database currently accessed
        /// </summary>
        string GetServerName();

        /// <summary>
        /// Retrieve the type of database the provider supports
        /// </summary>
        DatabaseType GetSupportedType();

        /// <summary>
        /// Retrieve the fields the provider contains
        /// </summary>
        PropertyMap GetPropertyMap();

        /// <summary>
        /// Reports the provider's version number.
        /// </summary>
        int GetVersion();
        /// <summary>
        /// Reports whether the provider is currently active.
        /// </summary>
        bool IsActive();
    }
}
