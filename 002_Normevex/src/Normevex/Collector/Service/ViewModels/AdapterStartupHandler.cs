/*
 * Applies startup command-line settings to the collector's stored configuration, and fills in a
 * default PI server name for a destination view model. AdapterStartupHandler parses "key=value"
 * arguments into three pending views (a live rack, a file import and an extractor rack) held in
 * fields, then writes their records through the store in one transaction. Some keys act on the
 * store at once instead: clearing racks, disabling destinations, or editing an existing
 * destination. PiServerDestinationViewModel watches its item list and gives the first destination
 * a server name from the AF SDK's default PI system when that name is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Normevex.Core.Client;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Extensions;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Service.Adapter;

namespace Normevex.Collector.Service.ViewModels
{
    /// <summary>
    /// Because the pending views live in fields, the same instance keeps them across ProcessArgs
    /// calls unless a later argument replaces them.
    /// </summary>
    public class AdapterStartupHandler
    {
        /// <summary>
        /// Built by "rackip"; the later rack* keys only edit it, so they are ignored if they come
        /// before "rackip".
        /// </summary>
        protected RackCollectionConfigurationView startupRack;
        /// <summary>
        /// Null when there was no "importfile" key or no AF destination existed when it was read.
        /// </summary>
        protected RackBackfillConfigurationView startupImport;
        /// <summary>
        /// Null when there was no "extractorip" key or no XC destination existed when it was read.
        /// </summary>
        protected RackBackfillConfigurationView startupExtractor;
        protected IStore store;

        public AdapterStartupHandler(IStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Arguments are applied in order, so order matters: a second "rackip" replaces the first
        /// rack, and "isnew" runs its clean-up the moment it is reached. An "afenabled" key placed
        /// before it is therefore undone. A null list does nothing.
        /// </summary>
        public void ProcessArgs(IList<string> args)
        {
            if (args.IsNotNull())
            {
                // The first entry is skipped and never read as a setting.
                foreach (var arg in args.Skip(1))
                {
                    var argVals = arg.Split('=');
                    // An entry with no '=' or with more than one (such as "a=b=c") splits into a
                    // count other than two and is silently ignored.
                    if(argVals.Length == 2)
                    {
                        SetProperty(argVals[0], argVals[1]);
                    }
                }

                //save stuff
                var recordsToAdd = new List<Record>();

                if (startupRack.IsNotNull())
                {
                    recordsToAdd.Add(startupRack.RackConfiguration);
                    recordsToAdd.Add(startupRack.RackJobConfiguration);
                }

                if (startupImport.IsNotNull())
                {
                    recordsToAdd.Add(startupImport.RackConfig);
                    recordsToAdd.Add(startupImport.CollectionInfo);
                    recordsToAdd.Add(startupImport.Destination);
                }

                if (startupExtractor.IsNotNull())
                {
                    recordsToAdd.Add(startupExtractor.RackConfig);
                    recordsToAdd.Add(startupExtractor.CollectionInfo);
                    recordsToAdd.Add(startupExtractor.Destination);
                }
               
                // Nothing is saved when no rack, import or extractor view was built, although the
                // immediate keys may already have changed the store.
                if (recordsToAdd.Any())
                {
                    Save(recordsToAdd);

                }
            }
        }

        /// <summary>
        /// Sorts each record by Id into insert or update against the job configurations read from
        /// the store. A record whose Id matches one there is updated, and any other is inserted.
        /// Both sequences are lazy Where queries, so they are evaluated when the store's
        /// Transaction reads them. The empty list passed third means nothing is deleted.
        /// </summary>
        protected void Save(IList<Record> records)
        {
            IList<Record> curRecords = store.All(new RackJobConfiguration()).ToList().ConvertAll((rec) => { return (Record)rec; });
            curRecords.Append(store.All(new RackCollectionConfiguration()).ToList().ConvertAll((rec) => { return (Record)rec; }));
            curRecords.Append(store.All(new AdapterDatabase()).ToList().ConvertAll((rec) => { return (Record)rec; }));

            var add = records.Where((rec) => !curRecords.Any((r) => r.Id == rec.Id));
            var update = records.Where((rec) => curRecords.Any((r) => r.Id == rec.Id));

            store.Transaction(add, update, new List<Record>(), false);
            
        }

        /// <summary>
        /// Key and value are both lowercased before use, so keys match in any case, and stored
        /// values such as server names and file names are saved in lowercase. Boolean settings are
        /// true only for "true" or "t". Anything else, including "yes" or "1", counts as false.
        /// </summary>
        protected void SetProperty(string key, string userValue)
        {
            var newKey = key.ToLower();
            var newValue = userValue.ToLower();

            switch (newKey)
            {
                // Unlike most keys, this writes to the store at once instead of waiting for
                // ProcessArgs to save.
                case "isnew":

                    if (newValue == "true" || newValue == "t")
                    {
                        ClearRacks();
                        ClearMappingDestinations();
                        DisableDestinations();
                    }

                    break;

                case "rackip":
                    startupRack = CreateRackRecords(newValue);

                    break;
                case "rackpiserver":

                    if (startupRack.IsNotNull())
                    {
                        startupRack.RackConfiguration.PIServerName = newValue;
                    }

                    break;
                case "rackxcalias":

                    if (startupRack.IsNotNull())
                    {
                        startupRack.RackConfiguration.XCDatabaseName = newValue;
                    }

                    break;
                case "rackafalias":
                    if (startupRack.IsNotNull())
                    {
                        startupRack.RackConfiguration.AFRackAlias = newValue;
                    }

                    break;

                case "rackbackfill":
                    if (startupRack.IsNotNull())
                    {
                        startupRack.RackConfiguration.IsReadFromHDEnabled = newValue == "true" || newValue == "t";
                    }

                    break;

                case "rackcollecting":
                    if (startupRack.IsNotNull())
                    {
                        startupRack.RackJobConfiguration.IsCollecting = newValue == "true" || newValue == "t";
                    }

                    break;

                case "racktimeset":
                    if (startupRack.IsNotNull())
                    {
                        // The meaning is inverted: "racktimeset=true" sets IsSetRackTimeSuppressed
                        // to false, so the rack time is set.
                        startupRack.RackJobConfiguration.IsSetRackTimeSuppressed = !(newValue == "true" || newValue == "t");
                    }

                    break;

                case "importfile":
                    startupImport = CreateImportRecords(newValue);

                    break;
                case "importpiserver":
                    if (startupImport.IsNotNull())
                    {
                        startupImport.RackConfig.PIServerName = newValue;
                    }

                    break;
                case "importpialias":
                    if (startupImport.IsNotNull())
                    {
                        startupImport.RackConfig.AFRackAlias = newValue;
                    }

                    break;

                case "extractorip":
                    startupExtractor = CreateExtractorRecords(newValue);

                    break;
                case "extractordb":
                    if (startupExtractor.IsNotNull())
                    {
                        startupExtractor.RackConfig.XCDatabaseName = newValue;
                    }

                    break;
                // The destination keys change the first stored destination of that type and save
                // it straight away. If no destination of that type exists, they do nothing.
                case "afenabled":
                    var afDest = GetDestination(DatabaseType.AF);

                    if (afDest.IsNotNull())
                    {
                        afDest.IsActive = newValue == "true" || newValue == "t";
                        Save(new List<Record>() { afDest });
                    }
                    break;
                case "afservername":
                    var afDestName = GetDestination(DatabaseType.AF);

                    if (afDestName.IsNotNull())
                    {
                        afDestName.ServerName = newValue;
                        Save(new List<Record>() { afDestName });
                    }
                    break;

                case "afdatabasename":
                    var afDestDB = GetDestination(DatabaseType.AF);

                    if (afDestDB.IsNotNull())
                    {
                        afDestDB.DatabaseName = newValue;
                        Save(new List<Record>() { afDestDB });
                    }
                    break;

                case "xcenabled":
                    var xcDest = GetDestination(DatabaseType.XC);

                    if (xcDest.IsNotNull())
                    {
                        xcDest.IsActive = newValue == "true" || newValue == "t";
                        Save(new List<Record>() { xcDest });
                    }

                    break;
                case "xcdatabasename":
                    var xcDestDB = GetDestination(DatabaseType.XC);

                    if (xcDestDB.IsNotNull())
                    {
                        xcDestDB.DatabaseName = newValue;
                        Save(new List<Record>() { xcDestDB });
                    }

                    break;

                case "remoteenabled":
                    var remoteDest = GetDestination(DatabaseType.Remote);

                    if (remoteDest.IsNotNull())
                    {
                        remoteDest.IsActive = newValue == "true" || newValue == "t";
                        Save(new List<Record>() { remoteDest });
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Appends rack collection and job configurations to a new list. DeleteMany is called only
        /// when that list is non-empty, so an empty store issues no delete.
        /// </summary>
        protected void ClearRacks()
        {
            IList<Record> curRecords = new List<Record>();
            curRecords.Append(store.All(new RackCollectionConfiguration()).ToList().ConvertAll((rec) => { return (Record)rec; }));
            curRecords.Append(store.All(new RackJobConfiguration()).ToList().ConvertAll((rec) => { return (Record)rec; }));

            if (curRecords.Any())
            {
                store.DeleteMany(curRecords);
            }
        }


        /// <summary>
        /// Only destinations of type Mapping are gathered. These are the links that the import and
        /// extractor records create, so real AF, XC and Remote destinations are left in place.
        /// </summary>
        protected void ClearMappingDestinations()
        {
            IList<Record> curRecords = new List<Record>();
            curRecords.Append(store.All(new AdapterDatabase()).Where((db) => db.DatabaseType == DatabaseType.Mapping).ToList().ConvertAll((rec) => { return (Record)rec; }));

            if (curRecords.Any())
            {
                store.DeleteMany(curRecords);
            }
        }


        /// <summary>
        /// Every stored destination is marked inactive and written back in one UpdateMany call. The
        /// call is skipped when there are none.
        /// </summary>
        protected void DisableDestinations()
        {
            var dests = store.All(new AdapterDatabase());

            foreach (var dest in dests)
            {
                dest.IsActive = false;
            }

            if (dests.Any())
            {
                store.UpdateMany(dests);
            }
        }

        protected RackCollectionConfigurationView CreateRackRecords(string ipAddress)
        {
            Guid id = Guid.NewGuid();
            return new RackCollectionConfigurationView()
            {
                Id = id,
                RackConfiguration = new RackCollectionConfiguration()
                {
                    Id = id,
                    IsJobAware = false,
                    RackRootName = string.Empty,
                    IPAddress = ipAddress.Replace(" ", ""),
                    Port = DeviceFactory.DefaultPort,
                    PIServerName = string.Empty,
                    DeviceType = "SETPOINT",
                },

                RackJobConfiguration = new RackJobConfiguration()
                {
                    Id = Guid.NewGuid(),
                    RackConfigurationId = id,
                    IsCollecting = false,
                    IsAdaptiveCompression = false,
                    IsSetRackTimeSuppressed = true
                }
            };
        }

        /// <summary>
        /// Returns null when the store has no XC destination, which also makes later "extractordb"
        /// keys do nothing. Otherwise it builds an offline "EXPORT" rack with history reading and
        /// collection on. It also builds a Mapping destination whose ServerName holds the new
        /// rack's Id and whose DatabaseName holds the XC destination's Id, linking the two. The
        /// Trim after the Replace also removes leading or trailing tabs and newlines, which Replace
        /// leaves.
        /// </summary>
        protected RackBackfillConfigurationView CreateExtractorRecords(string ipAddress)
        {
            RackBackfillConfigurationView retVal = null;

            var dest = store.All(new AdapterDatabase()).FirstOrDefault((db) => db.DatabaseType == DatabaseType.XC);

            if (dest.IsNotNull())
            {
                Guid id = Guid.NewGuid();
                retVal = new RackBackfillConfigurationView()
                {
                    RackConfig = new RackCollectionConfiguration()
                    {
                        Id = id,
                        RackRootName = string.Empty,
                        IPAddress = ipAddress.Replace(" ", "").Trim(),
                        DeviceType = "EXPORT",
                        Port = DeviceFactory.DefaultPort,
                        IsOfflineRack = true,
                        IsReadFromHDEnabled = true,
                        XCDatabaseName = string.Empty
                    },

                    CollectionInfo = new RackJobConfiguration()
                    {
                        Id = Guid.NewGuid(),
                        RackConfigurationId = id,
                        IsCollecting = true,
                    },

                    Destination = new AdapterDatabase()
                    {
                        Id = Guid.NewGuid(),
                        ServerName = id.ToString(),
                        DatabaseName = dest.Id.ToString(),
                        DatabaseType = DatabaseType.Mapping,
                        IsActive = true
                    }
                };
            }

            return retVal;
        }

        /// <summary>
        /// Mirrors CreateExtractorRecords but needs an AF destination, and returns null without
        /// one. The rack is an offline "IMPORT" rack, and the file name goes into its
        /// XCDatabaseName field. The Mapping destination links the new rack's Id to the AF
        /// destination's Id in the same way.
        /// </summary>
        protected RackBackfillConfigurationView CreateImportRecords(string fileName)
        {
            RackBackfillConfigurationView retVal = null;

            var dest = store.All(new AdapterDatabase()).FirstOrDefault((db) => db.DatabaseType == DatabaseType.AF);

            if (dest.IsNotNull())
            {
                Guid id = Guid.NewGuid();
                retVal = new RackBackfillConfigurationView()
                {
                    RackConfig = new RackCollectionConfiguration()
                    {
                        Id = id,
                        DeviceType = "IMPORT",
                        IsOfflineRack = true,
                        XCDatabaseName = fileName
                    },

                    CollectionInfo = new RackJobConfiguration()
                    {
                        Id = Guid.NewGuid(),
                        RackConfigurationId = id,
                        IsCollecting = true,
                    },

                    Destination = new AdapterDatabase()
                    {
                        Id = Guid.NewGuid(),
                        ServerName = id.ToString(),
                        DatabaseName = dest.Id.ToString(),
                        DatabaseType = DatabaseType.Mapping,
                        IsActive = true
                    }
                };
            }

            return retVal;
        }

        /// <summary>
        /// Returns the first stored destination of the given type, or null if there is none.
        /// </summary>
        protected AdapterDatabase GetDestination(DatabaseType dbType)
        {
            return store.All(new AdapterDatabase()).FirstOrDefault((dest) => dest.DatabaseType == dbType);
        }

    }

    /// <summary>
    /// Only the first item in the list is checked, so other destinations never have their server
    /// name filled in.
    /// </summary>
    public class PiServerDestinationViewModel : ViewModel<AdapterDatabase>
    {
        private string serviceName;
        protected bool includeAF;

        public PiServerDestinationViewModel(string nameId, string serviceName, IStore store, Func<AdapterDatabase, bool> where)
            : base(nameId, store, false, null, where)
        {
            this.serviceName = serviceName;
        }

        public bool IncludeAF
        {
            get
            {
                return includeAF;
            }
            set
            {
                // Stores the value through the base class's Set helper, which is given the
                // property expression.
                Set(ref includeAF, value, () => IncludeAF);
            }
        }

        /// <summary>
        /// After items are added, updated or loaded, the first destination is checked for an empty
        /// server name.
        /// </summary>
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
        /// A save happens only when the name really changes. A null name replaced by the empty
        /// string counts as a change, but an empty name that stays empty does not. This matters
        /// because Update leads back here through OnUpdateComplete. On that second pass the name is
        /// no longer null, so the method saves nothing more and does not loop.
        /// </summary>
        private void UpdateEmptyDestination()
        {
            bool shouldSave = false;
            var dest = Items.FirstOrDefault() as AdapterDatabase;

            if (dest.IsNotNull() && dest.ServerName.IsNullOrEmpty())
            {
                var origServer = dest.ServerName;
                dest.ServerName = GetDefaultPiServer();

                if (origServer != dest.ServerName)
                {
                    shouldSave = true;
                }
            }

            if (shouldSave)
            {
                Update(new List<Record>() { dest });
            }
        }

        /// <summary>
        /// Returns the empty string unless IncludeAF is set and the AF SDK reports both a default
        /// PI system and a default PI server on it. Any exception raised along the way is logged,
        /// and the empty string is returned.
        /// </summary>
        private string GetDefaultPiServer()
        {
            string retval = string.Empty;

            try
            {
                if (IncludeAF)
                {
                    OSIsoft.AF.PISystems afSystems = new OSIsoft.AF.PISystems();
                    OSIsoft.AF.PISystem system = afSystems.DefaultPISystem;

                    // be sure we have one
                    if (null != system)
                    {
                        //Using PIServer method
                        OSIsoft.AF.PI.PIServers piServers = OSIsoft.AF.PI.PIServers.GetPIServers(system);

                        // be sure we have one
                        OSIsoft.AF.PI.PIServer defaultServer = piServers.DefaultPIServer;
                        if (defaultServer != null)
                        {
                            retval = defaultServer.Name;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Core.Log.AtError("Unable to get default Pi Server: " + e.Message);
            }

            return retval;
        }
    }
}
