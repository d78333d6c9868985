namespace Normevex.Client.CMS.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autofac;
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Display;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.CoreDisplay;
    using Normevex.CoreDisplay.Services;
    using NCalc;
    using Setpoint.Core;
    using Setpoint.Core.Domain;

    /// <summary>
    /// The store provider class
    /// </summary>
    public partial class StoreProvider : ProviderPreferences, IProviderType, IProvider, IClientService, IAttributeProvider, IProviderEventsType, IProviderEvents, IClientEvents
    {
        /// <summary>
        /// The parent reference prefix
        /// </summary>
        public const string ParentReference = "Parent!";

        /// <summary>
        /// The asset path reference prefix
        /// </summary>
        public const string AssetPath = "!AssetPath";

        /// <summary>
        /// The asset name reference prefix
        /// </summary>
        public const string AssetName = "!AssetName";

        /// <summary>
        /// The parent branch command
        /// </summary>
        public const string ParentBranchCommand = "!ParentBranch";

        /// <summary>
        /// The parent attributes command
        /// </summary>
        public const string ParentAttributesCommand = "!ParentBranchAttribute";

        /// <summary>
        /// The is store active
        /// </summary>
        protected bool IsStoreActive;

        /// <summary>
        /// The property map
        /// </summary>
        private readonly PropertyMap propertyMap = new PropertyMap(System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// The crash store
        /// </summary>
        private readonly IStore crashStore;

        /// <summary>
        /// The template store in the crash file
        /// </summary>
        private readonly IStore templateStore;

        /// <summary>
        /// The database name
        /// </summary>
        private string databaseName;

        /// <summary>
        /// The server name
        /// </summary>
        private string serverName;

        /// <summary>
        /// Information about the connection
        /// </summary>
        private Database connectionInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="StoreProvider" /> class.
        /// </summary>
        /// <param name="onlineStore">The online store.</param>
        /// <param name="preferencesStore">The preferences store.</param>
        /// <param name="templateStore">The template store.</param>
        public StoreProvider(IStore onlineStore, IStore preferencesStore, IStore templateStore)
            : base(preferencesStore, templateStore)
        {
            this.templateStore = templateStore;
            this.crashStore = onlineStore;

            this.IsStoreActive = false;
        }

        /// <summary>
        /// Gets or sets a value indicating whether Debug is on.
        /// </summary>
        public bool IsDebug { get; set; }

        /// <summary>
        /// Gets the location from the crashStore
        /// </summary>
        /// <param name="fullPath">full path to search for</param>
        /// <returns>the loction list.</returns>
        private Location GetLocation(string fullPath)
        {
            // The path is matched by a lowercase substring test, so callers must pass a lowercased
            // path. When several locations contain it, the lexically first NameAndPath wins, and
            // that may not be an exact match.
            return this.crashStore.All(new Location())
                .Where(loc => loc.NameAndPath.ToLower().Contains(fullPath))
                .OrderBy(x => x.NameAndPath)
                .FirstOrDefault();
        }

        /// <summary>
        /// Gets the location from the crashStore
        /// </summary>
        /// <param name="assetId">asset to search for or if null, return the root</param>
        /// <param name="locations">optional pre built list of locations to search</param>
        /// <returns>the loction list.</returns>
        private Location GetLocation(Guid assetId, IList<Location> locations = null)
        {
            var allLocations = locations ?? this.crashStore.All(new Location()).ToList();
            var result = allLocations.FirstOrDefault(loc => loc.AssetId == assetId);

            // An empty id falls back to the Database-type location, which acts as the tree root.
            if (result == null && assetId == Guid.Empty)
            {
                result = allLocations.FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Database);
            }

            // get any children for this parent asset
            if (result != null)
            {
                // ChildLocations is replaced on the stored object every time this is called, and
                // children are matched by direct ParentId only.
                result.ChildLocations = new System.Collections.ObjectModel.ObservableCollection<Location>(
                    allLocations
                    .Where(loc => loc.ParentId == result.AssetId));
            }

            return result;
        }

        /// <summary>
        /// Gets the element.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <returns>fetch the element.</returns>
        public Location GetElement(in Guid<IAsset> assetId)
        {
            Location result = null;

            if (this.IsStoreActive)
            {
                result = this.GetLocation(assetId, null);
            }

            return result;
        }

        /// <summary>
        /// Gets the element.
        /// </summary>
        /// <param name="path">The asset path.</param>
        /// <returns>fetch the element.</returns>
        public Location GetElement(string path)
        {
            if (!this.IsStoreActive)
            {
                return null;
            }

            // first, assume the path passed in is a full path
            Location result = this.GetLocation(path.ToLower());

            if (result != null)
            {
                return result;
            }

            // path is not a full path, try the path without the data base at the beginning
            var database = this.crashStore.All(new Location()).FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Database);
            var rows = this.GetChildren(database);

            foreach (var row in rows)
            {
                string adjustedPath = $@"{row.Name}\{path}";
                result = this.GetLocation(adjustedPath.ToLower());
                if (result != null)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the map to navigate attributes.
        /// </summary>
        /// <returns>the map for NormevexUnit data types to provider UnitOfMeasurement.</returns>
        public PropertyMap GetPropertyMap()
        {
            if (!this.IsStoreActive)
            {
                return null;
            }

            return this.propertyMap;
        }

        /// <summary>
        /// Gets the asset ids of the given element type below the root.
        /// </summary>
        /// <param name="rootAssetId">Asset Nam</param>
        /// <param name="elementType">type of element to get.</param>
        /// <returns>
        /// the list of asset ids.
        /// </returns>
        public IList<Guid<IAsset>> GetGuids(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType)
        {
            IList<Guid<IAsset>> result = new List<Guid<IAsset>>();

            if (!this.IsStoreActive)
            {
                return result;
            }

            var localRootAssetId = rootAssetId;

            Log.It(
                LogAt.Debug,
                $"RackProvider::GetGuids - {elementType}, Root: {rootAssetId}",
                () =>
                {
                    // verify we exist
                    var all = this.crashStore.All(new Location()).Where(loc => loc.AssetType == elementType)
                        .Select(l => l.AssetId).ToList();
                    var root = this.GetLocation(localRootAssetId, null);

                    if (root == null)
                    {
                        return;
                    }

                    if (elementType == NormevexAFElementType.Channel)
                    {
                        result = all;
                        return;
                    }

                    if (this.IsTypeOf(root, NormevexAFElementType.Machine)
                        && elementType != NormevexAFElementType.Machine)
                    {
                        var machines = this.crashStore.All(new Location())
                            .Where(loc => loc.AssetType == NormevexAFElementType.Machine)
                            .ToList().ConvertAll(l => l.AssetId);
                        // Convert.ToInt32 on a null attribute yields 0, and a non-numeric value
                        // throws inside the logged action.
                        int machineNumber = Convert.ToInt32(this.GetAttributeValue(root.AssetId, "Machine Number", DateTime.Now));

                        var query = (from machineGuid in machines
                                     let machine = this.crashStore.Single<Record>(machineGuid)
                                     where machine.ToString() == machineNumber.ToString()
                                     select machine).FirstOrDefault();

                        if (query == null)
                        {
                            return;
                        }

                        var bearing = (Bearing)query;
                        result = this.PickChildren(bearing.FirstChannelId, all);
                        // Append is called on result, and result is not reassigned.
                        result.Append(this.PickChildren(bearing.SecondChannelId, all));
                    }
                    else
                    {
                        result = this.PickChildren(root.AssetId, all);
                    }
                });

            return result;
        }

        /// <summary>
        /// Picks the asset ids that are the parent asset or lie below it.
        /// </summary>
        /// <param name="parentId">The parent asset identifier.</param>
        /// <param name="assetIds">The asset ids to pick from.</param>
        /// <returns>the asset ids under the parent.</returns>
        private IList<Guid<IAsset>> PickChildren(Guid<IAsset> parentId, IList<Guid<IAsset>> assetIds)
        {
            return assetIds.Where(id => this.GetAncestors(this.GetLocation(id)).Any(loc => loc.AssetId == parentId)).ToList();
        }

        /// <summary>
        /// Determines whether [is element type] [the specified element].
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="elementType">Type of the element.</param>
        /// <returns>true or false if the element is of type.</returns>
        public bool IsTypeOf(Location element, NormevexAFElementType elementType)
        {
            return element != null && element.AssetType == elementType;
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Gets the ancestors.
        /// </summary>
        /// <param name="childElement">The child element.</param>
        /// <returns>The ancestors in the lineage of this element.</returns>
        public IList<Location> GetAncestors(Location childElement)
        {
            IList<Location> result = new List<Location>();

            if (!this.IsStoreActive)
            {
                return result;
            }

            if (childElement == null)
            {
                return result;
            }

            // start with the passed in asset id
            Location ancestor = this.GetLocation(childElement.AssetId, null);

            while (ancestor != null)
            {
                try
                {
                    // Ancestors are inserted at the front, so the list runs from the root down to
                    // the element itself.
                    result.Insert(0, ancestor);

                    // get the parent
                    Guid<IAsset> id = ancestor.ParentId;
                    Location parent = this.GetLocation(id, null);
                    // The walk stops when a location is its own parent, which prevents an endless
                    // loop at a self-referencing root.
                    ancestor = parent != null && parent.Id != ancestor.Id ? parent : null;
                }
                catch (Exception ex)
                {
                    ex.Log("RackProvider::GetAncestors failed.");
                    ancestor = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the children.
        /// </summary>
        /// <param name="parentElement">The parent element.</param>
        /// <returns>The children in this element.</returns>
        public IList<Location> GetChildren(Location parentElement)
        {
            IList<Location> results = new List<Location>();

            if (!this.IsStoreActive)
            {
                return results;
            }

            if (parentElement == null)
            {
                return results;
            }

            this.crashStore.All(new Location())
                .Where(loc => loc.ParentId == parentElement.AssetId)
                .Each(results.Add);

            return results;
        }

        /// <summary>
        /// Fetches the unit of measurement.
        /// </summary>
        /// <param name="unitName">Name of the unit.</param>
        /// <param name="unitDescription">The unit description.</param>
        /// <returns>The UnitOfMeasurement.</returns>
        public object GetUnitOfMeasurement(string unitName, string unitDescription) =>
             CoreConfigurationHelper.GetSetpointUnit((TranslatedText)unitName.TranslateGeneratedString(), (TranslatedText)unitDescription.TranslateGeneratedString(), this.templateStore);

        /// <summary>Is the element and the UnitOfMeasurement in the same class (e.g. Both Velocity). </summary>
        /// <param name="unitName">Name of the unit.</param>
        /// <param name="unitDescription">The unit description.</param>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="uomAttribute">The UOM attribute.</param>
        /// <returns> true or false. </returns>
        public bool ElementAndUnitInSameClass(string unitName, string unitDescription, in Guid<IAsset> assetId, string uomAttribute = "")
        {
            var unit = this.GetPreferredUnitOfMeasure(assetId, uomAttribute);

            return this.ElementAndUnitInSameClassInner(unitName, unitDescription, unit);
        }

        /// <summary>Is the element and the UnitOfMeasurement in the same class (e.g. Both Velocity). </summary>
        /// <param name="unitName">Name of the unit.</param>
        /// <param name="unitDescription">The unit description.</param>
        /// <param name="unit">the preferred unit.</param>
        /// <returns> true or false. </returns>
        private bool ElementAndUnitInSameClassInner(string unitName, string unitDescription, Unit unit)
        {
            bool result = false;

            var firstUnit = this.templateStore.All(new Unit())
                .FirstOrDefault(u => CoreConfigurationHelper.IsMatchingUnit(u, unitName, unitDescription));

            if (firstUnit != null && unit != null)
            {
                result = firstUnit.ConversionUnitId == unit.ConversionUnitId;
            }

            return result;
        }

        /// <summary>
        /// Occurs when [database initialized event].
        /// </summary>
        public event Action DatabaseInitializedEvent;

        /// <summary>
        /// Occurs when [database closed event].
        /// </summary>
        public event Action DatabaseClosedEvent;

        /// <summary>
        /// Respond to database initialized event.
        /// </summary>
        public void DatabaseInitialized()
        {
            this.DatabaseInitializedEvent?.Invoke();
        }

        /// <summary>
        /// Respond to database closed event.
        /// </summary>
        public void DatabaseClosed()
        {
            this.DatabaseClosedEvent?.Invoke();
        }

        /// <summary>
        /// Registers the events.
        /// </summary>
        /// <param name="serviceEvents">The service events.</param>
        /// <exception cref="NotSupportedException">Not to be used.</exception>
        public void RegisterEvents(IService serviceEvents)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Equivalent to the client telling the server that it's connected, given the Id of the connection.
        /// Clients are removed form the key value map If "TimeNow" is greater than X minutes from the last AssetSelection time from the client to the server.
        /// </summary>
        /// <exception cref="NotSupportedException">Not to be used.</exception>
        public void HeartBeat()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the server time universal.
        /// </summary>
        /// <returns>the end time of the database.</returns>
        public override DateTime GetServerTimeUniversal()
        {
            try
            {
                if (this.ConnectionType == ConnectionType.CMSFILE)
                {
                    // For a file, "server time" is the root location's EndTime. This keeps
                    // time-relative queries inside the recorded data. When there is no root or the
                    // call fails, the current UTC time is used.
                    var location = this.GetLocation(Guid.Empty);
                    if (location != null)
                    {
                        return location.EndTime;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get server time");
            }

            return DateTime.UtcNow;
        }

        /// <summary>
        /// Programmatically check Provider version for Normevex version compatibility.
        /// </summary>
        /// <returns>The provider version.</returns>
        public int GetVersion()
        {
            // This number is compared against the client for compatibility, so change it only
            // together with the interface contract.
            return 23;
        }

        /// <summary>
        /// Resolves the value of a given property (even compound properties) for given asset.
        /// </summary>
        /// <param name="assetId">id of asset that owns the requested property.</param>
        /// <param name="attributeString">search path of the requested property.</param>
        /// <param name="timestamp">point in time to evaluate the associated value.</param>
        /// <param name="desiredUnit">The desired unit.</param>
        /// <param name="getRaw">whether we need the raw value or not.</param>
        /// <param name="dataSource">The data source.</param>
        /// <returns>
        /// The resolved value.
        /// </returns>
        public object GetAttributeValue(in Guid<IAsset> assetId, string attributeString, DateTime timestamp, object desiredUnit = null, bool getRaw = false, IBufferedDataRetrieval dataSource = null)
        {
            if (!this.IsStoreActive)
            {
                return null;
            }

            var assetIdLocal = assetId;
            var asset = this.GetLocation(assetIdLocal);

            object result = null;
            // This path is used only when the id is not an asset. It treats the id as an attribute
            // id and returns its unit id.
            if (asset == null && attributeString == "Measurement Unit Id")
            {
                result = this.GetAttributeUnitId(assetIdLocal);
            }

            if (result == null)
            {
                result = this.GetPropertyResolverValue(assetId, attributeString, asset, timestamp, desiredUnit, getRaw);
            }

            Unit attributeUnit = null;
            if (result == null)
            {
                // attributeUnit is set only on this path. Values from the property resolver reach
                // ConvertAttributeValue with a null attributeUnit.
                result = this.GetAttributeValueInner(assetId, attributeString, getRaw, out attributeUnit);
            }

            if (result != null)
            {
                result = this.ConvertAttributeValue(attributeString, desiredUnit, attributeUnit, result);
            }

            // A formula result always overrides the values resolved above, but it is only computed
            // when both an asset and a dataSource are supplied.
            object formulaResult = this.GetFormulaResult(asset, attributeString, timestamp, dataSource);
            result = formulaResult ?? result;

            return result;
        }

        /// <summary>
        /// Fetches the attribute unit.
        /// </summary>
        /// <param name="attributeId">The attribute identifier.</param>
        /// <returns>the unit.</returns>
        private Unit GetAttributeUnit(Guid attributeId)
        {
            var attribute = this.crashStore.All(new AssetAttribute())
                .FirstOrDefault(att => att.Id == attributeId);

            if (attribute == null)
            {
                return null;
            }

            return (Unit)this.GetUnitOfMeasurement(attribute.UOM, attribute.UOM);
        }

        /// <summary>
        /// Fetches the attribute unit.
        /// </summary>
        /// <param name="attributeId">The attribute identifier.</param>
        /// <returns>the unit.</returns>
        private Guid? GetAttributeUnitId(Guid attributeId)
        {
            var unit = this.GetAttributeUnit(attributeId);

            Guid? result = null;
            if (unit != null)
            {
                result = unit.Id;
            }

            return result;
        }

        /// <summary>
        /// Converts the attribute value with UOM.
        /// </summary>
        /// <param name="attributeString">The attribute string.</param>
        /// <param name="unitObject">The unit/UOM string.</param>
        /// <param name="attributeUnit">The attribute unit.</param>
        /// <param name="value">The value.</param>
        /// <returns>the converted value.</returns>
        private object ConvertAttributeValue(string attributeString, object unitObject, Unit attributeUnit, object value)
        {
            // Scale Factor is returned unconverted. ConvertAttribute excludes it as well, so a
            // scale value is never passed through unit conversion.
            if (attributeString == "Scale Factor")
            {
                return value;
            }

            // get the incoming unit of measure from whatever object was passed in
            Unit unit = null;
            string uomString = string.Empty;
            if (unitObject is Unit)
            {
                // straightforward, given a unit, use it to convert
                unit = unitObject as Unit;
            }
            else if (unitObject is Guid)
            {
                // well maybe desiredUom is a unit... try that instead
                Guid unitGuid = (Guid)unitObject;
                unit = this.templateStore.Single<Unit>(unitGuid);
            }
            else
            {
                // if desiredUom is a string then this is a reference to what we DON'T want (our native unit)
                // treat it as either a reference to preferences (in application mode ) or dataref (standalone mode)
                string uomStr = unitObject as string;
                if (uomStr != null)
                {
                    uomString = uomStr;
                }
            }

            // check if we have preferences for this point (should we ignore preferences)
            if (this.propertyMap.IsPreferenceDependent(attributeString))
            {
                var scaletype = this.PreferencesStore.All(new ScaleType()).FirstOrDefault(s => s.Id == ScaleType.PositionId);
                if (scaletype != null)
                {
                    unit = scaletype.Unit;
                }
            }

            if (unit == null && !string.IsNullOrEmpty(uomString))
            {
                // Lookup the incoming unit of measure from the client if that failed to lookup by unit type
                unit = (Unit)this.GetUnitOfMeasurement(uomString, uomString);
            }

            // With no known source unit, ConvertBack is used to turn the value from 'unit'. If no
            // unit resolves either, the value is returned unchanged.
            if (attributeUnit == null)
            {
                // if bang passed in and there's no unitOfMeasurement passed in then use that - It's faster than a useless conversion
                if (unit != null)
                {
                    value = unit.ConvertBack(Convert.ToSingle(value));
                }
            }
            else
            {
                // List values are converted into a new list of the same type, so the original
                // list instance keeps its native values.
                if (value is System.Collections.IList list)
                {
                    // copy the native datatype entries as converted versions into a new list
                    var valuesList = new List<dynamic>(list.Cast<dynamic>());
                    var convertedList = (System.Collections.IList)Activator.CreateInstance(list.GetType());
                    foreach (dynamic memberWith in valuesList)
                    {
                        // convert the data based on the values that we got
                        convertedList.Add(attributeUnit.ConvertTo(memberWith, unit));
                    }

                    value = convertedList;
                }
                else if (unit != null)
                {
                    value = attributeUnit.ConvertTo(Convert.ToSingle(value), unit);
                }
            }

            return value;
        }

        /// <summary>
        /// Gets the attribute value inner.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeString">The attribute string.</param>
        /// <param name="getRaw">get raw value.</param>
        /// <param name="attibuteUnit">The unit of measurement.</param>
        /// <returns>the value.</returns>
        private object GetAttributeValueInner(in Guid<IAsset> assetId, string attributeString, bool getRaw, out Unit attibuteUnit)
        {
            object value = null;

            // check whether the attribute string is one of our own preloaded attributes, if it is disregard the async data
            var attributes = this.GetStoredAttributes(assetId, true);
            var attribute = attributes.FirstOrDefault(att => att.Key == attributeString || att.Key == this.propertyMap.GetMappedPath(attributeString));

            attibuteUnit = null;
            if (attribute != null)
            {
                if (!getRaw)
                {
                    attribute = this.ConvertAttribute(attribute);
                }

                value = attribute.GetValue();
                attibuteUnit = (Unit)this.GetUnitOfMeasurement(attribute.UOM, attribute.UOM);
            }

            return value;
        }

        /// <summary>
        /// Gets the formula result.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <param name="attributeString">The attribute string.</param>
        /// <param name="timeStamp">The time stamp.</param>
        /// <param name="dataSource">The data source.</param>
        /// <returns>the calculated result.</returns>
        private object GetFormulaResult(Location location, string attributeString, DateTime timeStamp, IBufferedDataRetrieval dataSource = null)
        {
            if (location == null)
            {
                return null;
            }

            if (dataSource == null)
            {
                return null;
            }

            // let's determine if we got a formula
            var parent = this.crashStore.All(new AssetAttribute()).FirstOrDefault(att => att.Key == attributeString);
            if (parent != null && parent.Config == AssetAttribute.AFConfig.Formula)
            {
                var assetId = location.AssetId;
                var attributes = this.GetAttributes(assetId, true);
                this.ProcessFormulas(parent, location, attributes, timeStamp, dataSource);

                return parent.GetValue();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Processes the formulas.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="asset">The asset.</param>
        /// <param name="topLevelAttributes">The top level attributes.</param>
        /// <param name="timeStamp">The time stamp.</param>
        /// <param name="dataSource">The data source.</param>
        private void ProcessFormulas(AssetAttribute parent, Location asset, IList<AssetAttribute> topLevelAttributes, DateTime timeStamp, IBufferedDataRetrieval dataSource = null)
        {
            if (parent != null && parent.Config != AssetAttribute.AFConfig.Formula)
            {
                return;
            }

            var formulaConfigString = parent.ConfigString;

            var dependencies = this.GatherDependencies(asset, parent, topLevelAttributes, formulaConfigString);

            foreach (var dependency in dependencies)
            {
                // Dependencies are evaluated depth first, so a formula that reads another formula
                // sees that formula's computed value. A cycle among formulas would recurse without
                // end.
                this.ProcessFormulas(dependency.Item2, asset, topLevelAttributes, timeStamp, dataSource);
            }

            // Point-backed inputs are filled only after any nested formulas have been evaluated,
            // and before the parameters are bound in SetupExpression.
            LookupAttributePIPointData(timeStamp, dataSource, dependencies);
            var expression = SetupExpression(formulaConfigString, dependencies);
            parent.SetValue(expression.Evaluate());
        }

        /// <summary>
        /// Sets up the primary expression.
        /// </summary>
        /// <param name="formulaConfigString">The formula configuration string.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <returns>a correct nCalc expression to be evaluated.</returns>
        private static Expression SetupExpression(string formulaConfigString, List<Tuple<string, AssetAttribute>> dependencies)
        {
            var configStringFormula = formulaConfigString.IndexOf("[", StringComparison.Ordinal);
            // This takes the text between the first '[' and the last character, which is assumed
            // to be the closing bracket. For example, "Calc[a+b]" gives "a+b". With no '[',
            // IndexOf returns -1 and the whole string except its last character is used.
            var cleanFormula = formulaConfigString.Substring(configStringFormula + 1, formulaConfigString.Length - 1 - (configStringFormula + 1));
            var expression = new NCalc.Expression(ConvertConditionalAFExpressionToNCalc(cleanFormula));

            foreach (var dependency in dependencies)
            {
                // Dependency keys are stored as "name=" by GatherDependencies, and the "=" is
                // stripped here so that the parameter name matches the bare name used in the
                // formula.
                expression.Parameters.Add(dependency.Item1.Replace("=", string.Empty), dependency.Item2.GetValue());
            }

            // "badval" is handled here because NCalc has no such function. It yields true when its
            // argument is NaN, and NaN is the value LookupAttributePIPointData uses for missing or
            // non-good data.
            expression.EvaluateFunction += (name, args) =>
            {
                if (name == "badval")
                {
                    var arg1 = (double)args.Parameters[0].Evaluate();
                    args.Result = double.IsNaN(arg1);
                }
            };

            return expression;
        }

        /// <summary>
        /// Converts the conditional af expression to n calc.
        /// </summary>
        /// <param name="afExpression">The af expression.</param>
        /// <returns>the converted string to be used by NCalc.</returns>
        private static string ConvertConditionalAFExpressionToNCalc(string afExpression)
        {
            // This is plain text replacement, so "if x then y else z" becomes "if( x , y , z)". A
            // variable name that contains "if", "then" or "else" is rewritten as well.
            afExpression = afExpression.Replace("then", ",");
            afExpression = afExpression.Replace("else", ",");
            afExpression = afExpression.Replace("if", "if(");
            // A single closing parenthesis is appended only once. The rewrite therefore matches
            // one conditional, not nested ones.
            afExpression = afExpression.Contains("if(") ? afExpression + ")" : afExpression;
            return afExpression;
        }

        /// <summary>
        /// Lookups the attribute ts data.
        /// </summary>
        /// <param name="timeStamp">The time stamp.</param>
        /// <param name="dataSource">The data.</param>
        /// <param name="dependencies">The dependencies.</param>
        private static void LookupAttributePIPointData(DateTime timeStamp, IBufferedDataRetrieval dataSource, List<Tuple<string, AssetAttribute>> dependencies)
        {
            foreach (var dependency in dependencies)
            {
                if (dependency.Item2.Config == AssetAttribute.AFConfig.PIPoint)
                {
                    var timeSeries = dataSource.GetValue(
                        CrashFileTypes.Unknown,
                        new List<CacheId> { new CacheId(dependency.Item2.Id, DataReference.HasData) },
                        timeStamp.ToUniversalTime()).FirstOrDefault();
                    var defaultTs = new NormevexValue() { DataValue = double.NaN };

                    if (timeSeries != null)
                    {
                        // A sample is used only if every point in the series has a Good status. A
                        // single non-good point, or an empty series, leaves the value at NaN.
                        var onlyStatusGood = timeSeries.Points.All(item => item.Status.HasFlag(DataStatus.Valid));

                        // A non-short-circuit '&' is used here, so both sides are evaluated. The
                        // result is the same as '&&' for these bool operands.
                        if ((timeSeries.Points.Count >= 1) & onlyStatusGood)
                        {
                            defaultTs = timeSeries.Points.First();
                        }
                    }

                    dependency.Item2.SetValue(defaultTs.DataValue);
                }
            }
        }

        /// <summary>
        /// Gathers the dependencies.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="topLevel">The top level.</param>
        /// <param name="formula">The formula.</param>
        /// <returns>the dependency list.</returns>
        private List<Tuple<string, AssetAttribute>> GatherDependencies(Location location, AssetAttribute parent, IList<AssetAttribute> topLevel, string formula)
        {
            // The formula config is a list of "alias=key" entries separated by ';'. An entry whose
            // key starts with ".|" is looked up as a sub-attribute under parent.Key. Entries that
            // match nothing are dropped, so their alias stays unbound in the expression.
            var splits = formula.Split(';');
            var dependencies = splits.ToList().ConvertAll(sec =>
            {
                Tuple<string, AssetAttribute> result = null;
                // An entry with no '=' gives the same text for both clearKey and dependencyKey.
                var lineParts = sec.Split('=');
                var dependencyKey = lineParts.Last();
                var clearKey = lineParts.First();

                if (dependencyKey.StartsWith(".|"))
                {
                    var subAttributeResults = this.GetAttributes(location.AssetId, subAttributeTree: parent.Key);
                    var subAttributeResult = subAttributeResults.FirstOrDefault(sub =>
                        sub.Key == parent.Key + "\\" + dependencyKey.Replace(".|", string.Empty));

                    if (subAttributeResult != null)
                    {
                        result = new Tuple<string, AssetAttribute>(clearKey + "=", subAttributeResult);
                    }
                }
                else
                {
                    var topLevelResult = topLevel.FirstOrDefault(top => top.Key == dependencyKey);

                    if (topLevelResult != null)
                    {
                        result = new Tuple<string, AssetAttribute>(clearKey + "=", topLevelResult);
                    }
                }

                return result;
            }).Where(item => item != null).ToList();

            return dependencies;
        }

        /// <summary>
        /// Gets the property resolver value.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeString">The attribute string.</param>
        /// <param name="location">The asset.</param>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="getRaw">get raw value.</param>
        /// <returns>The attribute value.</returns>
        private object GetPropertyResolverValue(in Guid<IAsset> assetId, string attributeString, Location location, DateTime timestamp, object unit, bool getRaw)
        {
            object result = null;

            // DateTime.MaxValue is treated as "latest", meaning the server time, which for a file
            // is the root location's EndTime.
            if (timestamp == DateTime.MaxValue)
            {
                timestamp = this.GetServerTime();
            }

            // separate out relationships
            if (attributeString.StartsWith(ParentReference))
            {
                var parent = location == null ? assetId : location.ParentId;
                attributeString = attributeString.Substring(ParentReference.Length);
                result = this.GetAttributeValue(parent, attributeString, timestamp, unit, getRaw);
            }
            else if (location != null && attributeString.StartsWith(AssetPath))
            {
                result = location.NameAndPath;
            }
            else if (location != null && attributeString.StartsWith(AssetName))
            {
                result = location.Name;
            }

            // This check and the one below run after the first branch and can overwrite its
            // result. The part after the last '*' in the string is used as the category filter.
            if (location != null && attributeString.StartsWith(ParentBranchCommand))
            {
                var parent = location.ParentId;
                result = this.GetElements(parent, attributeString.Split('*').Last());
            }

            if (location != null && attributeString.StartsWith(ParentAttributesCommand))
            {
                var parent = location.ParentId;
                result = this.GetAttributes(parent, attributeString.Split('*').Last());
            }

            return result;
        }

        /// <summary>
        /// Categories the of interest.
        /// </summary>
        /// <param name="lookupCategories">The category of interest, which is either machines, rows or machine runs.</param>
        /// <param name="afCategory">The af element attribute category</param>
        /// <returns>
        /// true or false if we found the catetory of interest.
        /// </returns>
        private bool ContainsCategory(List<string> lookupCategories, string afCategory)
        {
            return lookupCategories.Any(catItem => catItem == afCategory);
        }

        /// <summary>
        /// Gets the converted bearing clearance value.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <returns>The converted value to be displayed.</returns>
        private float GetConvertedBearingClearanceValue(AssetAttribute attribute)
        {
            float value = Convert.ToSingle(attribute.GetValue());

            // only perform conversion on bearing clearance. Should not need to perform conversion
            // on any other parameter, as they are metric
            var unitIdValue = this.GetAttributeValue(attribute.ParentId, "BearingClearanceUnitIdProperty", this.GetServerTime());

            if (unitIdValue != null)
            {
                var originalUnit = this.GetUnit((Guid)unitIdValue);
                var targetUnit = this.GetUnitByName(attribute.UOM);
                if (originalUnit != null && targetUnit != null)
                {
                    value = originalUnit.ConvertScaleTo(value, targetUnit);
                }
            }

            return value;
        }

        /// <summary>
        /// Gets the unit by name.
        /// </summary>
        /// <param name="unitName">Name of the unit.</param>
        /// <returns>The unit by name.</returns>
        private Unit GetUnitByName(string unitName)
        {
            return this.templateStore.All(new Unit())
                .FirstOrDefault(u => CoreConfigurationHelper.IsMatchingUnit(u, unitName));
        }

        /// <summary>
        /// Gets the unit.
        /// </summary>
        /// <param name="unitId">The unit identifier.</param>
        /// <returns>The unit.</returns>
        private Unit GetUnit(Guid unitId)
        {
            return this.templateStore.All(new Unit())
                .FirstOrDefault(u => u.Id == unitId);
        }

        /// <summary>
        /// Gets the attribute to use.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns>the attribute to use.</returns>
        protected override string GetAttributeToUse(in Guid<IAsset> assetId, string attribute)
        {
            return attribute;
        }

        /// <summary>
        /// Determines whether this instance can get preferred you.
        /// </summary>
        /// <returns>true or false</returns>
        protected override bool CanGetPreferred()
        {
            return this.IsStoreActive;
        }

        /// <summary>
        /// Gets the preferred element.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <returns>the location.</returns>
        protected override Location GetPreferredElement(in Guid<IAsset> assetId)
        {
            return this.GetElement(assetId);
        }

        /// <summary>
        /// Gets the preferred.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <returns>the it is a preference.</returns>
        protected override bool GetIsPreferenceDependent(string attribute)
        {
            return this.propertyMap.IsPreferenceDependent(attribute);
        }

        /// <summary>
        /// Gets the preferred.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns>the asset attribute.</returns>
        protected override AssetAttribute GetAssetAttribute(in Guid<IAsset> assetId, string attribute)
        {
            return this.GetAttribute(assetId, attribute);
        }

        /// <summary>
        /// Gets for asset attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns>the uom for asset attribute.</returns>
        protected override string GetUomForAssetAttribute(in Guid<IAsset> assetId, string attribute)
        {
            var assetAttribute = this.GetAttribute(assetId, attribute);
            return assetAttribute?.UOM ?? string.Empty;
        }

        /// <summary>
        /// Gets the uom abbreviation for asset attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns>the uom abbreviation for attribute.</returns>
        protected override string GetUomAbbreviationForAssetAttribute(in Guid<IAsset> assetId, string attribute)
        {
            return this.GetUomForAssetAttribute(assetId, attribute);
        }

        /// <summary>
        /// Resolves the path (Optionally using units).
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="path">The path.</param>
        /// <param name="desiredUOM">The desired uom.</param>
        /// <returns>the attribute.</returns>
        public object ResolvePath(IParent owner, string path, string desiredUOM)
        {
            object result = null;
            try
            {
                // Any failure, including a null owner, is logged and turned into a null result.
                Guid<IAsset> guid = Guid<IAsset>.FromRaw(owner.ChildId);
                result = this.GetAttributeValue(guid, path, DateTime.Now, desiredUOM);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to resolve record");
            }

            return result;
        }

        /// <summary>
        /// Gets the parent identifier.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <returns>the parent asset id.</returns>
        public Guid<IAsset> GetParent(in Guid<IAsset> assetId)
        {
            return this.GetParent(assetId, null);
        }

        /// <summary>
        /// Gets the parent identifier.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="locations">The locations.</param>
        /// <returns>the parent identifier.</returns>
        private Guid<IAsset> GetParent(in Guid<IAsset> assetId, List<Location> locations)
        {
            Guid<IAsset> result = Guid<IAsset>.Empty;

            if (this.IsStoreActive)
            {
                var location = this.GetLocation(assetId, locations);
                if (location != null)
                {
                    result = location.ParentId;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="withoutDatabaseName">if set to <c>true</c> [without database name].</param>
        /// <returns>the path.</returns>
        public string GetPath(in Guid<IAsset> assetId, bool withoutDatabaseName = false)
        {
            var localAssetId = assetId;
            var location = this.crashStore.All(new Location()).FirstOrDefault(l => l.AssetId == localAssetId);
            string result =
                location != null
                ? (location.NameAndPath.IsNotNullOrEmpty() ? location.NameAndPath : this.GetName(assetId))
                : string.Empty;

            // The substring starts at the first backslash found from index 2 onward, so leading
            // characters and one separating backslash are skipped. For example, "\\Db\Site\M1"
            // becomes "Site\M1". If no backslash is found, IndexOf returns -1 and the whole string
            // is kept.
            if (withoutDatabaseName && result.Length > 3)
            {
                result = result.Substring(result.IndexOf(@"\", 2) + 1);
            }

            return result;
        }

        /// <summary>
        /// Gets the path of the leaf asset below the ancestor asset.
        /// </summary>
        /// <param name="ancestorAssetId">The ancestor asset identifier.</param>
        /// <param name="leafAssetId">The leaf asset identifier.</param>
        /// <returns>the path from the ancestor to the leaf, or the full path when the leaf is not below it.</returns>
        public string GetPath(in Guid<IAsset> ancestorAssetId, in Guid<IAsset> leafAssetId)
        {
            var leafPath = this.GetPath(leafAssetId);
            var ancestorPath = this.GetPath(ancestorAssetId);

            return ancestorPath.IsNotNullOrEmpty() && leafPath.StartsWith(ancestorPath, StringComparison.OrdinalIgnoreCase)
                ? leafPath.Substring(ancestorPath.Length).TrimStart('\\')
                : leafPath;
        }

        /// <summary>
        /// Gets the elements of a type under the root asset.
        /// </summary>
        /// <param name="rootAssetId">The root asset identifier.</param>
        /// <param name="elementType">Type of the element.</param>
        /// <returns>The list of elements.</returns>
        public IList<Location> GetElements(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType)
        {
            return this.GetGuids(rootAssetId, elementType).Select(id => this.GetElement(id)).Where(loc => loc != null).ToList();
        }

        /// <summary>
        /// Gets the elements based on the category element type.
        /// </summary>
        /// <param name="rootAssetId">The category parent asset id (e.g. machine, bearing, channel).</param>
        /// <param name="categoryOfInterest">The category of interest.</param>
        /// <returns>a list of asset ids that fall under the parent asset id.</returns>
        public IList<Location> GetElements(in Guid<IAsset> rootAssetId, string categoryOfInterest)
        {
            var attributeResults = new List<Location>();
            var root = this.GetLocation(rootAssetId);
            var categoriesOfInterest = new List<string>
            {
                categoryOfInterest
            };
            if (root != null)
            {
                foreach (var child in this.GetChildren(root))
                {
                    // A child with the category listed more than once in CategoryStrings is added
                    // once per occurrence.
                    foreach (var category in child.CategoryStrings.Split(';'))
                    {
                        if (this.ContainsCategory(categoriesOfInterest, category))
                        {
                            attributeResults.Add(child);
                        }
                    }
                }
            }

            foreach (Location child in attributeResults)
            {
                // classes(e.g.machine, bearing) can store channels, so if they do, then filter them out!
                var attributesList = ProviderPreferences.FilterAttributes(false, string.Empty, child.Attributes.ToList());
                child.Attributes.Clear();
                child.Attributes.Append(attributesList);
            }

            return attributeResults;
        }

        /// <summary>
        /// Gets the elements.
        /// </summary>
        /// <param name="rootAssetId">The root asset identifier.</param>
        /// <param name="categoryOfInterest">The category of interest.</param>
        /// <returns>a list of attributes.</returns>
        private IList<AssetAttribute> GetAttributes(Guid rootAssetId, string categoryOfInterest)
        {
            var root = this.GetLocation(rootAssetId);
            var attributeResults = new List<AssetAttribute>();
            foreach (var child in this.GetChildren(root))
            {
                foreach (var attribute in child.Attributes)
                {
                    var attributes = attribute.CategoryStrings.Split(';');
                    foreach (var category in attributes)
                    {
                        if (this.ContainsCategory(new List<string>
                        {
                            categoryOfInterest
                        }, category))
                        {
                            attributeResults.Add(attribute);
                        }
                    }
                }
            }

            attributeResults = ProviderPreferences.FilterAttributes(false, string.Empty, attributeResults);

            return attributeResults;
        }

        /// <summary>
        /// Gets the name of the asset.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <returns>the name of the asset.</returns>
        public string GetName(in Guid<IAsset> assetId)
        {
            var name = Convert.ToString(this.GetAttributeValue(assetId, "Name", DateTime.Now));
            // Leading and trailing slashes and backslashes are removed, so a name stored with path
            // separators is shown bare.
            return name.Trim('\\', '/');
        }

        /// <summary>
        /// Gets the machine order.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <returns>the machine order.</returns>
        public string GetMachineOrder(in Guid<IAsset> assetId)
        {
            return this.GetAttributeValue(assetId, "MachineOrder", DateTime.Now)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>the element asset id.</returns>
        public Guid<IAsset> GetId(object element)
        {
            Guid<IAsset> id = Guid<IAsset>.Empty;
            if (element != null)
            {
                if (element is Location location)
                {
                    id = location.AssetId;
                }
                else if (element is IAsset asset)
                {
                    id = Guid<IAsset>.FromRaw(asset.Id);
                }
            }

            return id;
        }

        /// <summary>
        /// Sets the attribute value.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeString">The attribute string.</param>
        /// <param name="attributeValue">The attribute value.</param>
        /// <param name="dataReferenceType">Type of the data reference.</param>
        /// <param name="uom">The UOM.</param>
        /// <returns>true if we set the value.</returns>
        public bool SetAttributeValue(
            in Guid<IAsset> assetId, string attributeString, object attributeValue, AttributeDataReferenceType dataReferenceType, string uom)
        {
            if (!this.IsStoreActive)
            {
                return false;
            }

            var attributes = this.GetStoredAttributes(assetId, true);
            var attribute =
                attributes.FirstOrDefault(att => att.Key == attributeString || att.Key == this.propertyMap.GetMappedPath(attributeString));

            if (attribute == null)
            {
                return false;
            }

            var localAssetId = assetId;
            // Name and Description are not stored attributes. GetStoredAttributes builds them from
            // the location itself, so they are written back to the location rather than to an
            // attribute record.
            switch (attribute.Key)
            {
                case "Name":
                case "Description":
                    var location = this.GetElement(localAssetId);
                    if (location != null)
                    {
                        IList<Location> locations = new List<Location>();
                        if (attribute.Key == "Name")
                        {
                            location.Name = attributeValue.ToString();
                        }
                        else
                        {
                            location.Description = attributeValue.ToString();
                        }

                        locations.Add(location);
                        // The point and any bearing renamed because of it are written together in
                        // one UpdateMany call, so the point name and the bearing name are stored
                        // in the same step.
                        locations.Append(this.SetBearingName(attributeString, attributeValue, location));

                        this.crashStore.UpdateMany(locations);
                    }

                    break;
                default:
                    attribute.SetValue(attributeValue);
                    if (uom.IsNotNullOrEmpty())
                    {
                        attribute.UOM = uom;
                    }

                    this.crashStore.Update(attribute);
                    break;
            }

            return true;
        }

        /// <summary>
        /// When a point is renamed, update the name of the bearing that references it.
        /// </summary>
        /// <param name="attributeString">The attribute string.</param>
        /// <param name="attributeValue">The attribute value.</param>
        /// <param name="modifiedPointLoc">The modified location.</param>
        /// <returns>The collection of bearing names that were updated.</returns>
        private IList<Location> SetBearingName(string attributeString, object attributeValue, Location modifiedPointLoc)
        {
            var results = new List<Location>();
            if (modifiedPointLoc == null || modifiedPointLoc.AssetType != NormevexAFElementType.Point
                || attributeString != "Name")
            {
                return results;
            }

            var bearingpoints = this.crashStore.All(new Location()).Where(b => b.AssetType == NormevexAFElementType.Bearing);
            // Every bearing's first and second ids are read with a hard (Guid) cast, so a bearing
            // that lacks either attribute throws here instead of being skipped. Only bearings
            // whose first or second id matches the renamed point pass this filter, so the
            // FirstOrDefault below sees only those.
            var bearingsWithMatchingBrgFirstIdGuid = bearingpoints.Where(b => modifiedPointLoc.AssetId == (Guid)this.GetAttributeValue(b.AssetId, "BearingFirstId", DateTime.Now) ||
                            modifiedPointLoc.AssetId == (Guid)this.GetAttributeValue(b.AssetId, "BearingSecondId", DateTime.Now));
            var bearing = bearingsWithMatchingBrgFirstIdGuid
                .FirstOrDefault(b => modifiedPointLoc.AssetId == (Guid)this.GetAttributeValue(b.AssetId, "BearingFirstId", DateTime.Now) ||
                            modifiedPointLoc.AssetId == (Guid)this.GetAttributeValue(b.AssetId, "BearingSecondId", DateTime.Now));

            if (bearing == null)
            {
                return results;
            }

            var bearingGuid = (Guid)this.GetAttributeValue(bearing.AssetId, "BearingFirstId", DateTime.Now);
            var bearing2Guid = (Guid)this.GetAttributeValue(bearing.AssetId, "BearingSecondId", DateTime.Now);
            // The first word of the current bearing name is kept as a prefix. For example, "Brg
            // Inboard - Outboard" with the first point renamed to "Drive" becomes "Brg Drive -
            // Outboard".
            var bearingNameFirstWord = bearing.Name.Split(' ').First();
            string result;

            // Which side of the " - " separator receives the new name depends on whether the
            // renamed point is the bearing's first or second id. The other side is re-read from
            // that point's current name.
            if (bearingGuid == modifiedPointLoc.AssetId)
            {
                // the first point was renamed, keep the name of the second point
                var secondPoint = this.GetElement(Guid<IAsset>.FromRaw(bearing2Guid));
                result = bearingNameFirstWord + " " + attributeValue?.ToString() +
                                " - " + secondPoint.Name;
            }
            else
            {
                // the second point was renamed, keep the name of the first point
                var firstPoint = this.GetElement(Guid<IAsset>.FromRaw(bearingGuid));

                result = bearingNameFirstWord + " " + firstPoint.Name + " - " +
                                attributeValue?.ToString();
            }

            bearing.Name = result;

            results.Add(bearing);

            return results;
        }

        /// <summary>
        /// Determines whether [is active].
        /// </summary>
        /// <returns>true if the database is online and connected.</returns>
        public bool IsActive()
        {
            return this.IsStoreActive;
        }

        /// <summary>
        /// Indicates if the crash file can support a spectrum with a bandpass.
        /// </summary>
        public bool CanSupportBandpass => false;

        /// <summary>
        /// This method allows the providers to Close the crash file..
        /// </summary>
        public virtual void Close()
        {
            if (!this.IsStoreActive)
            {
                return;
            }

            this.IsStoreActive = false;
            // IsStoreActive is cleared before the store is emptied, so concurrent readers that
            // check it return empty results instead of reading half-cleared data.
            this.crashStore.InitializeToEmptyStore();
            this.databaseName = string.Empty;
            this.serverName = string.Empty;

            this.DatabaseClosed();
        }

        /// <summary>
        /// Connects to the crash file described by the connection info.
        /// </summary>
        /// <param name="connectionInfo">Crash File Connection Manager</param>
        /// <returns>false if the connection fail.</returns>
        public bool Connect(Database connectionInfo)
        {
            this.connectionInfo = connectionInfo;
            if (connectionInfo.Type == DatabaseType.File)
            {
                // Reconnecting to the same server and database, compared case-insensitively, is a
                // no-op that returns true, so an open file is not reopened.
                if (this.IsDifferentDB(connectionInfo.ServerName, connectionInfo.DatabaseName))
                {
                    // close the crash file if it's already opened
                    this.Close();
                    var status = this.CMSOpenService_Open(connectionInfo);

                    // if successful, notify to open the crash file and set the variables accordingly
                    if (status)
                    {
                        this.IsStoreActive = true;
                        this.databaseName = connectionInfo.DatabaseName;
                        this.serverName = connectionInfo.ServerName;
                        this.DatabaseInitialized();
                    }

                    return status;
                }

                return true;
            }
            else
            {
                this.databaseName = string.Empty;
                this.serverName = string.Empty;
                this.IsStoreActive = false;
                return false;
            }
        }

        /// <summary>
        /// Check if the CMSOpenService_Open is Null.
        /// </summary>
        /// <param name="newConnectionInfo">database info</param>
        /// <returns>
        /// If the database is null then false else true.
        /// </returns>
        protected virtual bool CMSOpenService_Open(Database newConnectionInfo)
        {
            return true;
        }

        /// <summary>
        /// Determines whether [is different database] [the specified other server name].
        /// </summary>
        /// <param name="otherServerName">Name of the other server.</param>
        /// <param name="otherDatabaseName">Name of the other database.</param>
        /// <returns>
        /// false if the server and database are the same.
        /// </returns>
        private bool IsDifferentDB(string otherServerName, string otherDatabaseName)
        {
            return string.Compare(this.serverName, otherServerName, true) != 0 ||
                   string.Compare(this.databaseName, otherDatabaseName, true) != 0;
        }

        /// <summary>
        /// Gets the name of the currently connected database, if any
        /// </summary>
        /// <returns>the database name if the database is active.</returns>
        public string GetDatabaseName()
        {
            if (!this.IsStoreActive)
            {
                return string.Empty;
            }

            return this.databaseName;
        }

        /// <summary>
        /// Gets the name of the currently connected database's server (or keychain name if any)
        /// </summary>
        /// <returns>The name of teh file path.</returns>
        public string GetServerName()
        {
            if (!this.IsStoreActive)
            {
                return string.Empty;
            }

            return this.serverName;
        }

        /// <summary>
        /// Gets the type of the supported.
        /// </summary>
        /// <returns>the supported database type.</returns>
        public DatabaseType GetSupportedType()
        {
            return DatabaseType.File;
        }

        /// <summary>
        /// Gets the attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>the attribute identified.</returns>
        public AssetAttribute GetAttribute(in Guid<IAsset> assetId, string attributeName)
        {
            AssetAttribute result = null;

            // "ScaledData" never resolves to a stored attribute, in any letter case.
            if (!string.Equals("ScaledData", attributeName, StringComparison.OrdinalIgnoreCase))
            {
                result = this.GetStoredAttributes(assetId, true)
                    .FirstOrDefault(att => att.Key == attributeName || att.Key == this.propertyMap.GetMappedPath(attributeName));
            }

            return result;
        }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="returnAll">if set to <c>true</c> [return all].</param>
        /// <param name="subAttributeTree">SubAttribute Collection</param>
        /// <returns>the attributes of the asset.</returns>
        public IList<AssetAttribute> GetAttributes(in Guid<IAsset> assetId, bool returnAll = false, string subAttributeTree = "")
        {
            var attributes = this.GetStoredAttributes(assetId, returnAll, subAttributeTree);
            this.SetAssetAttributeCategories(attributes);
            attributes = ProviderPreferences.FilterAttributes(returnAll, subAttributeTree, attributes);
            var subUnit = this.GetSubUnitValue(assetId, "Subunit");

            //// set subunit
            foreach (AssetAttribute att in attributes)
            {
                if (!string.IsNullOrEmpty(att.UOM) && subUnit != SubUnits.None)
                {
                    att.Subunit = subUnit.ToString().Translate();
                }
            }

            // Each returned attribute that needs unit conversion is a clone. Attributes that need
            // none are the stored instances.
            return attributes.Select(this.ConvertAttribute).ToList();
        }

        /// <summary>
        /// Converts the attribute based on Units.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <returns>the converted attribute.</returns>
        private AssetAttribute ConvertAttribute(AssetAttribute attribute)
        {
            // Non-numeric attributes and these keys are returned in their stored units and are
            // never converted to preferred units.
            if (!attribute.IsNumeric || attribute.Key == "Scale Factor" || attribute.Key == "Orientation" || attribute.Key == "N"
                || attribute.Key == "Data Length" || attribute.Key == "Data Rate")
            {
                return attribute;
            }

            var result = attribute;

            var attributeUnit = this.GetAttributeUnit(attribute.Id);
            var preferredUnit = this.GetPreferredUnitOfMeasure(attribute.ParentId, attribute.Key);

            if (attributeUnit != null && preferredUnit != null && attributeUnit.Id != preferredUnit.Id)
            {
                // The attribute is cloned before its UOM and value change, so the stored attribute
                // keeps its native unit. If conversion fails, the clone carries the preferred UOM
                // but the unconverted value.
                result = attribute.Clone();
                result.UOM = preferredUnit.Name;

                try
                {
                    object unconvertedValue = attribute.GetValue();
                    object convertedValue = this.ConvertAttributeValue(attribute.Key, preferredUnit, attributeUnit, unconvertedValue);
                    result.SetValue(convertedValue);
                }
                catch (Exception ex)
                {
                    ex.Log($"Failed to convert value of attribute '{attribute}'");
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the stored attributes. Don't bother to do uom conversions on this, the calling method will handle that
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="returnAll">if set to <c>true</c> return all attributes.</param>
        /// <param name="subAttributeTree">SubAttribute collection.</param>
        /// <returns>a list of asset attributes.</returns>
        public List<AssetAttribute> GetStoredAttributes(in Guid<IAsset> assetId, bool returnAll = false, string subAttributeTree = "")
        {
            // Now grab the attributes from the element itself, if there are any
            var attributeResults = new List<AssetAttribute>();
            if (!this.IsStoreActive)
            {
                return attributeResults;
            }

            var element = this.GetElement(assetId);
            if (element == null)
            {
                return attributeResults;
            }

            attributeResults.AddRange(returnAll
                ? this.crashStore.All(new AssetAttribute()).Where(att => att.ParentId == element.AssetId)
                : this.crashStore.All(new AssetAttribute()).Where(att => att.ParentId == element.AssetId && att.Key.Contains(subAttributeTree)));

            // Assets(Machine, Bearing, etc) have no attributes, but we want to show their name and description
            // in the attribute tree as they are technically attributes
            if (element.AssetType != NormevexAFElementType.Database)
            {
                // Synthetic Name and Description are writable only in a CMS file, and never on
                // bearings or machines.
                var isReadOnly = !this.IsCmsFile() || IsReadonlyAttributeType(element.AssetType);
                attributeResults.Add(new AssetAttribute
                {
                    ParentId = element.AssetId,
                    Key = "Name",
                    Name = this.propertyMap.GetMappedPath("Name"),
                    StringValue = element.Name,
                    DataType = DataType.String,
                    IsReadOnly = isReadOnly,
                });
                string description = element.Description;
                if (this.IsDebug)
                {
                    // In debug mode the asset id is shown in the description text. Writing this
                    // attribute back would store the id as part of the description.
                    description += " (" + element.AssetId + ")";
                }

                attributeResults.Add(new AssetAttribute
                {
                    ParentId = element.AssetId,
                    Key = "Description",
                    Name = this.propertyMap.GetMappedPath("Description"),
                    StringValue = description,
                    DataType = DataType.String,
                    IsReadOnly = isReadOnly,
                });
            }

            this.SetAssetAttributeCategories(attributeResults);
            this.SetRecipAttributesEditable(attributeResults);
            attributeResults = ProviderPreferences.FilterAttributes(returnAll, subAttributeTree, attributeResults);

            // Set Attributes for Speed Rotation
            var elementAssetType = element.AssetType;
            if (elementAssetType is NormevexAFElementType.Point or NormevexAFElementType.Channel)
            {
                this.ProcessSpeedRotationAttributes(attributeResults);
            }

            return attributeResults;
        }

        /// <summary>
        /// Sets the recip attributes editable, even in a  crash file.
        /// </summary>
        /// <param name="attributes">The attributes.</param>
        private void SetRecipAttributesEditable(List<AssetAttribute> attributes)
        {
            var head = this.propertyMap.GetMappedPath("HeadIsentropicExponentProperty");
            var crank = this.propertyMap.GetMappedPath("CrankIsentropicExponentProperty");
            var clearance = this.propertyMap.GetMappedPath("ClearanceProperty");
            var attributesToEdit = attributes.Where(a => a.Name == head || a.Name == crank || a.Name == clearance).ToList();
            attributesToEdit.ForEach(x => x.IsReadOnly = false);
        }

        /// <summary>
        /// Process Speed Rotation Attributes.
        /// </summary>
        /// <param name="attributes">Asset Attribute List</param>
        private void ProcessSpeedRotationAttributes(List<AssetAttribute> attributes)
        {
            // Channel Type
            var channelType = attributes.FirstOrDefault(a => a.Key == "Channel Type" || a.Key == this.propertyMap.GetMappedPath("Channel Type"));
            var isPhaseTrigger = channelType != null && channelType.StringValue == Setpoint.Core.Strings.Gen_PhaseTrigger;

            // Direction of rotation
            var directionOfRotation = attributes.FirstOrDefault(a => a.Key == "Direction Of Rotation" || a.Key == this.propertyMap.GetMappedPath("Direction Of Rotation"));
            if (directionOfRotation != null)
            {
                directionOfRotation.IsHidden = !isPhaseTrigger;
            }

            // Speed Reference
            var speedReference = attributes.FirstOrDefault(a => a.Key == "Speed Reference" || a.Key == this.propertyMap.GetMappedPath("Speed Reference"));
            if (speedReference != null)
            {
                // Speed Reference is hidden unless a reference id is set. Then it becomes a
                // picklist that is visible only for non-phase-trigger channels, the opposite of
                // Direction Of Rotation.
                speedReference.IsHidden = true;
                var speedRefLocationId = attributes.FirstOrDefault(a => a.Key == "Speed Reference ID" || a.Key == this.propertyMap.GetMappedPath("Speed Reference ID"));
                if (speedRefLocationId != null && speedRefLocationId.GetValue() != null)
                {
                    // The stored reference id is cast to Guid without a check, so a non-Guid value
                    // throws here.
                    Guid<IAsset> speedLoc = new Guid<IAsset>((Guid)speedRefLocationId.GetValue());
                    var speedReferenceLocation = this.GetElement(speedLoc);
                    if (speedReferenceLocation != null)
                    {
                        speedReference.ReferenceAssetId = speedReferenceLocation.ParentId;
                        speedReference.SetValue(speedReferenceLocation.Path);
                    }

                    speedReference.DataType = DataType.Reference;
                    speedReference.IsHidden = isPhaseTrigger;
                }
            }
        }

        /// <summary>
        /// Determines whether [is editable attribute type] [the specified asset type].
        /// </summary>
        /// <param name="assetType">Type of the asset.</param>
        /// <returns>True if the asset type is read only in a crash file, else false.</returns>
        private static bool IsReadonlyAttributeType(NormevexAFElementType assetType)
        {
            return assetType switch
            {
                NormevexAFElementType.Bearing => true,
                NormevexAFElementType.Machine => true,
                _ => false
            };
        }

        /// <summary>
        /// Check if the Store Is CrashFile.
        /// </summary>
        /// <returns>is a crash file.</returns>
        private bool IsCmsFile()
        {
            if (this.ConnectionType == ConnectionType.CMSFILE)
            {
                // Only a file whose name ends in the crash file extension counts as a CMS file.
                // Any other file connection makes all synthetic attributes read-only.
                return (this.databaseName ?? string.Empty).EndsWith(MediaBase.CrashFileExtension, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Set the attributeInfo categoies
        /// </summary>
        /// <param name="attributes">The attributes.</param>
        private void SetAssetAttributeCategories(IList<AssetAttribute> attributes)
        {
            var relCategList = this.crashStore.All(new Relationship())
                .Where(rel => rel.TypeId == RelationshipType.HasCategoryId).ToList();
            var categories = this.crashStore.All(new Category())
                .ToDictionary(c => c.Id, c => c);

            // reduce the list to all relationships where childId is an actual category.
            var relCats = relCategList.Where(rel => categories.ContainsKey(rel.ChildId)).ToList();

            foreach (var att in attributes)
            {
                var relCat = relCats.FirstOrDefault(relCat => relCat.ParentId == att.Id);
                if (relCat != null && categories.TryGetValue(relCat.ChildId, out var category)
                    && !att.CategoryStrings.Contains(category.Template))
                {
                    att.CategoryStrings = att.CategoryStrings + category.Template + ";";
                }
            }
        }

        /// <summary>
        /// Sets the attribute.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        public void SetAttribute(AssetAttribute attribute)
        {
            if (!this.IsStoreActive)
            {
                return;
            }

            var value = attribute.GetValue();

            // handling special cases of negative bearing clearance and integer data
            if (attribute.Key == "Horizontal Bearing Clearance" || attribute.Key == "Vertical Bearing Clearance")
            {
                // Convert back to Metric, so it stores in Metric.
                value = this.GetConvertedBearingClearanceValue(attribute);
            }

            bool isValueUpdated = this.SetAttributeValue(attribute.ParentId, attribute.Key, value, AttributeDataReferenceType.Attribute, attribute.UOM);
            if (isValueUpdated)
            {
                // The update notification is raised only when the write succeeded. No notification
                // is raised for an inactive store or an unknown attribute.
                UI.RaiseCommandHandlers(DisplayCommands.AttributeUpdated, attribute);
            }
        }

        /// <summary>
        /// Creates the attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="unitId">The unit identifier.</param>
        /// <param name="category">The category.</param>
        /// <returns>the key of the attribute.</returns>
        /// <exception cref="NotSupportedException">Not to be used.</exception>
        public Guid CreateAttribute(in Guid<IAsset> assetId, string attributeName, Guid unitId, string category = "")
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates the sub attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeId">The attribute identifier.</param>
        /// <param name="subAttributeName">Name of the sub attribute.</param>
        /// <param name="attributeValue">The attribute value.</param>
        /// <param name="typeQualifier">The type qualifier.</param>
        /// <param name="category">The category.</param>
        /// <exception cref="NotSupportedException">Not to be used.</exception>
        public void CreateSubAttribute(in Guid<IAsset> assetId, Guid attributeId, string subAttributeName, object attributeValue, object typeQualifier = null, string category = "")
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Checks the in.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <exception cref="NotSupportedException">Not to be used.</exception>
        public void CheckIn(in Guid<IAsset> assetId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Initializes the database.
        /// </summary>
        /// <returns>the base location.</returns>
        public IList<Location> InitializeDatabase()
        {
            return new List<Location>();
        }

        /// <summary>
        /// Gets the type of the connection.
        /// </summary>
        /// <value>
        /// The type of the connection connection.
        /// </value>
        public ConnectionType ConnectionType => this.connectionInfo?.GetConnectionType() ?? ConnectionType.NONE;

        /// <summary>
        /// Gets the asset ids.
        /// </summary>
        /// <param name="rootAssetId">The root asset identifier.</param>
        /// <param name="elementType">Type of the element.</param>
        /// <returns>the sql filter results.</returns>
        IList<Guid<IAsset>> IAttributeProvider.GetGuids(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType) => this.GetGuids(rootAssetId, elementType);

        /// <summary>
        /// Gets the element.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <returns>the element with the id.</returns>
        Location IProvider.GetElement(in Guid<IAsset> assetId) => this.GetElement(assetId);

        /// <summary>
        /// Gets the elements of the same type (element could be store of file).
        /// </summary>
        /// <param name="rootAssetId">The root asset identifier.</param>
        /// <param name="elementType">Type of the element.</param>
        /// <returns>The list of elements.</returns>
        IList<Location> IProvider.GetElements(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType) => this.GetElements(rootAssetId, elementType);

        /// <summary>
        /// Gets the elements.
        /// </summary>
        /// <param name="rootAssetId">The root asset identifier.</param>
        /// <param name="categoryOfInterest">The category of interest.</param>
        /// <returns>Gets the elements.</returns>
        IList<Location> IProvider.GetElements(in Guid<IAsset> rootAssetId, string categoryOfInterest) => this.GetElements(rootAssetId, categoryOfInterest);

        /// <summary>
        /// Gets the parent.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <returns>Gets the parent id of the location.</returns>
        Guid<IAsset> IProvider.GetParent(in Guid<IAsset> assetId) => this.GetParent(assetId);

        /// <summary>
        /// Gets the path without database name.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="withoutDatabaseName">if set to <c>true</c> [without database name].</param>
        /// <returns>Gets the parent id of the location.</returns>
        string IProvider.GetPath(in Guid<IAsset> assetId, bool withoutDatabaseName) => this.GetPath(assetId, withoutDatabaseName);

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <param name="assetId">The element.</param>
        /// <returns>Gets the parent id of the location.</returns>
        string IProvider.GetName(in Guid<IAsset> assetId) => this.GetName(assetId);

        /// <summary>
        /// Gets the machine order.
        /// </summary>
        /// <param name="assetId">The element.</param>
        /// <returns>Gets the machine order.</returns>
        string IProvider.GetMachineOrder(in Guid<IAsset> assetId) => this.GetMachineOrder(assetId);

        /// <summary>
        /// Determines whether [is element and unit in same class] [the specified unit name].
        /// </summary>
        /// <param name="unitName">Name of the unit.</param>
        /// <param name="unitDescription">The unit description.</param>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="uomAttribute">The UOM attribute.</param>
        /// <returns>
        /// Determines whether the element and unit are in the same class.
        /// </returns>
        bool IProvider.ElementAndUnitInSameClass(string unitName, string unitDescription, in Guid<IAsset> assetId, string uomAttribute) => this.ElementAndUnitInSameClass(unitName, unitDescription, assetId, uomAttribute);

        /// <summary>
        /// Determines whether [is element and unit in same class] [the specified unit name].
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeString">The attribute string.</param>
        /// <param name="attributeValue">The attribute value.</param>
        /// <param name="dataReferenceType">used to know what type the asset attribute is using.</param>
        /// <param name="uom">The unit of measure.</param>
        /// <returns>
        /// attribute set.
        /// </returns>
        bool IAttributeProvider.SetAttributeValue(in Guid<IAsset> assetId, string attributeString, object attributeValue, AttributeDataReferenceType dataReferenceType, string uom) => this.SetAttributeValue(assetId, attributeString, attributeValue, dataReferenceType, uom);

        /// <summary>
        /// Determines whether [is element and unit in same class] [the specified unit name].
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeString">The attribute string.</param>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="uom">The unit of measure.</param>
        /// <param name="getRaw">used to know what type the asset attribute is using.</param>
        /// <param name="dataSource">The unit of measure.</param>
        /// <returns>
        /// The attribute unit.
        /// </returns>
        object IAttributeProvider.GetAttributeValue(in Guid<IAsset> assetId, string attributeString, DateTime timestamp, object uom, bool getRaw, IBufferedDataRetrieval dataSource) => this.GetAttributeValue(assetId, attributeString, timestamp, uom, getRaw, dataSource);

        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <param name="ancestorAssetId">The ancestor asset identifier.</param>
        /// <param name="leafAssetId">The leaf asset identifier.</param>
        /// <returns>the path from the ancestor to the leaf.</returns>
        string IAttributeProvider.GetPath(in Guid<IAsset> ancestorAssetId, in Guid<IAsset> leafAssetId) => this.GetPath(ancestorAssetId, leafAssetId);

        /// <summary>
        /// Gets the preferred attribute.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <param name="prefType">Type of the pref.</param>
        /// <returns>if the attribute is a preference the preferred attribute from the table.</returns>
        object IAttributeProvider.GetPreferred(in Guid<IAsset> id, string attribute, PreferenceType prefType) => this.GetPreferred(id, attribute, prefType);

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="returnAll">if set to <c>true</c> return all.</param>
        /// <param name="subAttributeTree">SubAttribute Collection</param>
        /// <returns>
        /// The attributes.
        /// </returns>
        IList<AssetAttribute> IAttributeProvider.GetAttributes(in Guid<IAsset> assetId, bool returnAll, string subAttributeTree) => this.GetAttributes(assetId, returnAll, subAttributeTree);

        /// <summary>
        /// Gets the attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>
        /// The asset attribute with the given name.
        /// </returns>
        AssetAttribute IAttributeProvider.GetAttribute(in Guid<IAsset> assetId, string attributeName) => this.GetAttribute(assetId, attributeName);

        /// <summary>
        /// Creates the attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="unitId">The unit identifier.</param>
        /// <param name="category">The category.</param>
        /// <returns>Creates the attribute.</returns>
        Guid IAttributeProvider.CreateAttribute(in Guid<IAsset> assetId, string attributeName, Guid unitId, string category) => this.CreateAttribute(assetId, attributeName, unitId, category);

        /// <summary>
        /// Creates the sub attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attributeId">The attribute identifier.</param>
        /// <param name="subAttributeName">Name of the sub attribute.</param>
        /// <param name="attributeValue">The attribute value.</param>
        /// <param name="typeQualifier">The type qualifier.</param>
        /// <param name="category">The category.</param>
        void IAttributeProvider.CreateSubAttribute(in Guid<IAsset> assetId, Guid attributeId, string subAttributeName, object attributeValue, object typeQualifier, string category) => this.CreateSubAttribute(assetId, attributeId, subAttributeName, attributeValue, typeQualifier, category);

        /// <summary>
        /// Checks the in.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        void IAttributeProvider.CheckIn(in Guid<IAsset> assetId) => this.CheckIn(assetId);
    }
}
