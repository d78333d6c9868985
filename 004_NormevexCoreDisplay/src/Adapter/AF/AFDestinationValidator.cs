/*
 * Validates AF and PI destination settings for adapter device records and reports the results as
 * ValidationStatus lists through a callback supplied by the caller. Validate takes one record per
 * distinct AF server and database pair, checks the AF SDK version, and then connects to the AF
 * server to check UOM units, database existence and security. A record that passes the SDK check,
 * or one marked WritePiDataOnly, turns on a second pass, ValidatePiServer. That pass checks PI
 * server connection and table rights once per server name, then checks tag security, missing tags
 * and backfilling support for every rack configuration. The caller must set CanAccessPiUserTable
 * and AFSDKVersion before calling Validate, because they decide several results.
 */
namespace Normevex.CoreDisplay.Adapter.AF
{
    using OSIsoft.AF;
    using OSIsoft.AF.PI;
    using OSIsoft.AF.UnitsOfMeasure;
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Domain.Service;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Wcf;
    using Normevex.CoreDisplay.Services;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using PIMan = Normevex.CoreDisplay.Adapter.AF.PiTagManager;
    using SetpointPiManager = Normevex.CoreDisplay.Adapter.AF.SetpointPiAFManager;
    using Normevex.Core.Service.Adapter;
    [KnownAssembly("Normevex.CoreDisplay.Adapter.AF.AFDestinationValidator")]
    public class AFDestinationValidator : IValidate
    {
        /// <summary>
        /// Translated once per process; it is the validator's Id and the prefix of every AF
        /// component name, giving labels such as "AF [server]".
        /// </summary>
        public static readonly string afComponentName = "AF".Translate();

        public string Id { get; } = afComponentName;

        /// <summary>
        /// When false, the PIPOINT and PIUSER permission statuses and the tag permission and
        /// reconciliation statuses are left out of the results entirely, not reported as failures.
        /// </summary>
        public bool CanAccessPiUserTable { get; set; }

        /// <summary>
        /// Prefix for the PI component names built in ValidatePiServer, giving labels such as "PI
        /// [server]".
        /// </summary>
        private readonly string piComponentName = "PI".Translate();

        /// <summary>
        /// Compared with MinimumAFSDKNeeded in Validate; left at its default of 0, the SDK check
        /// never passes, so no AF connection checks run.
        /// </summary>
        public float AFSDKVersion { get; set; }

        /// <summary>
        /// Example: an AFSDKVersion of 2.1 passes because 2.1 &gt;= 2.08, while 2.07 fails and
        /// yields a NotApplicable SDK status rather than a Failure.
        /// </summary>
        public const float MinimumAFSDKNeeded = 2.08f;

        /// <summary>
        /// Source of the Unit records whose presence in the AF UOM database is checked by
        /// UomHasAllSetpointUnits.
        /// </summary>
        private readonly IStore templateStore = null;

        //handling character encoding
        private readonly int codePage = Encoding.Default.CodePage;
        /// <summary>
        /// Passed on to GetExpectedTagNameMap when the expected PI tag names for a rack are built.
        /// </summary>
        private readonly ITagResolver resolver;

        /// <summary>
        /// Both dependencies are stored as given; templateStore is read only by the UOM check and
        /// resolver only by the tag discrepancy count.
        /// </summary>
        public AFDestinationValidator(IStore templateStore, ITagResolver resolver)
        {
            this.templateStore = templateStore;
            this.resolver = resolver;
        }

        #region IValidate

        /// <summary>
        /// Returns every record whose device type is SetpointConnector, Pcom or Smart, without
        /// removing duplicates, so several rack configurations on the same PI server each appear
        /// here and each get their own rack-level result.
        /// </summary>
        private IList<AdapterDeviceRecordView> GetRackConfigsToValidate(IList<Record> recordList)
        {
            IList<AdapterDeviceRecordView> rackConfigsToValidate = new List<AdapterDeviceRecordView>();

            IList<AdapterDeviceRecordView> adapterDeviceRecordViews = recordList.OfType<AdapterDeviceRecordView>().ToList();

            foreach (var r in adapterDeviceRecordViews)
            {
                var dType = r.Device.DeviceTypeEnum;

                if (r != null && dType == DeviceType.SetpointConnector ||
                    dType == DeviceType.Pcom ||
                    dType == DeviceType.Smart)
                {
                    rackConfigsToValidate.Add(r);
                }
            }

            return rackConfigsToValidate;
        }

        /// <summary>
        /// Selects the same device types as GetRackConfigsToValidate, but keeps only the first
        /// record for each AF server and database pair, so each AF destination is connected to and
        /// checked once.
        /// </summary>
        private IList<AdapterDeviceRecordView> GetRecordsToValidate(IList<Record> recordList)
        {
            IList<string> piServerList = new List<string>();
            IList<AdapterDeviceRecordView> recordsToValidated = new List<AdapterDeviceRecordView>();
            var adapterDeviceRecordViews = recordList.OfType<AdapterDeviceRecordView>().ToList();

            foreach (var r in adapterDeviceRecordViews)
            {

                var dType = r.Device.DeviceTypeEnum;

                if (r != null && dType == DeviceType.SetpointConnector ||
                    dType == DeviceType.Pcom ||
                    dType == DeviceType.Smart)
                {

                    // Example: a server "Srv1" and a database "Plant" give the key "Srv1:Plant";
                    // if both fields are null the key is just ":", and all such records share that
                    // key.
                    var key = r["AFServerName"]?.ToString() + ":" + r["AFDatabaseName"]?.ToString();

                    // The comparison ignores case, so "Srv1:Plant" and "srv1:plant" count as one
                    // destination and only the earlier record is kept.
                    if (piServerList.All(x => string.Compare(key, x, true) != 0))
                    {
                        piServerList.Add(key);
                        recordsToValidated.Add(r);
                    }
                }
            }

            return recordsToValidated;
        }

        /// <summary>
        /// Gives the most callback batches Validate can send. It counts one per distinct AF record
        /// and two per rack configuration, because ValidatePiServer can send a connection batch and
        /// a rack batch for each. Example: three records that name two AF pairs, plus three rack
        /// configurations, give 2 + 3 * 2 = 8. Fewer arrive when PI servers repeat, when the second
        /// pass is skipped or when the run is cancelled.
        /// </summary>
        public int GetValidationCount(IList<Record> recordList)
        {

            var adapterRecords = GetRecordsToValidate(recordList);
            var rackConfigs = GetRackConfigsToValidate(recordList);
            return adapterRecords.Count + (rackConfigs.Count * 2);
        }

        /// <summary>
        /// Sends one batch to setValidationFunc for each distinct AF record and then runs the PI
        /// pass if any record asked for it. Exceptions for a record become a single Failure status,
        /// so one bad destination does not stop the others.
        /// </summary>
        public void Validate(IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, CancellationTokenSource cancelToken)
        {
            var adapterRecords = GetRecordsToValidate(recordList);

            bool rackConfigsNeedsValidation = false;
            foreach (var recordToValidate in adapterRecords)
            {
                var serverName = recordToValidate["AFServerName"]?.ToString();
                // Convert.ToBoolean turns a null field into false, so a record without these
                // fields is treated as having collection off and backfilling-only off.
                var afActive = Convert.ToBoolean(recordToValidate["AFActive"]);
                var backfillingOnly = Convert.ToBoolean(recordToValidate["WritePiDataOnly"]);

                // Example: Id "AF" and a server "Srv1" give the component name "AF [Srv1]", shared
                // by every status of this record.
                var componentName = string.Format("{0} [{1}]", Id, serverName);

                try
                {
                    // Checked inside the try so a cancelled run stops before any more servers are
                    // contacted; records not yet reached get no batch at all.
                    if (cancelToken.IsCancellationRequested) break;

                    List<ValidationStatus> validationStatusList = new List<ValidationStatus>();

                    // Full AF checks apply only when collection is active and the record is not
                    // backfilling-only; every other combination falls to the CollectionDisabled
                    // status.
                    if (afActive && !backfillingOnly)
                    {
                        // A failed version check yields NotApplicable, not Failure, and skips the
                        // server connection checks entirely.
                        bool sdkPassed = AFSDKVersion >= MinimumAFSDKNeeded;

                        validationStatusList.Append(new ValidationStatus()
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = recordToValidate.Id,
                            ComponentName = componentName,
                            ValidationResult = sdkPassed ? ValidationResultType.Success : ValidationResultType.NotApplicable,
                            ValidationText = string.Format("ValidationAFSDK".Translate(), "ValidationAFSDKReasonAFConnection".Translate(), MinimumAFSDKNeeded, AFSDKVersion)
                        });

                        if (sdkPassed)
                        {
                            validationStatusList.Append(GetCanConnectAFServerResult(recordToValidate, componentName));
                            // Set only after the SDK check passes, so an AF-active record with an
                            // old SDK never starts the PI pass by itself.
                            rackConfigsNeedsValidation = true;
                        }
                    }
                    else
                    {
                        // Backfilling-only records still need their PI servers checked, even
                        // though AF collection is reported as disabled.
                        if (backfillingOnly)
                        {
                            rackConfigsNeedsValidation = true;
                        }

                        validationStatusList.Append(new ValidationStatus()
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = recordToValidate.Id,
                            ComponentName = componentName,
                            ValidationResult = ValidationResultType.NotApplicable,
                            ValidationText = "CollectionDisabled".Translate()
                        });
                    }

                    // Sent once per record, after all of its statuses are gathered, so the
                    // callback receives whole per-record groups.
                    setValidationFunc(validationStatusList);
                }
                catch (Exception e)
                {
                    // Covers failures inside GetCanConnectAFServerResult, such as a failed
                    // Connect, which has no try of its own; any statuses gathered before the throw
                    // are dropped in favour of this single Failure.
                    e.Log("Failed to validate af destination record: " + recordToValidate.Id.ToString());
                    setValidationFunc(new List<ValidationStatus>() { new ValidationStatus()
                    {
                        Id = Guid.NewGuid(),
                        AssociatedRecordId = recordToValidate.Id,
                        ComponentName = componentName,
                        ValidationResult = ValidationResultType.Failure,
                        ValidationText = "Validation Exception: " + e.Message
                    } });
                }
            }

            // The PI pass takes all rack configurations from the original list, not just those
            // tied to records that set the flag, and it is skipped if cancellation came during the
            // AF loop.
            if (rackConfigsNeedsValidation && !cancelToken.IsCancellationRequested)
            {
                var rackConfigs = GetRackConfigsToValidate(recordList);
                ValidatePiServer(rackConfigs, setValidationFunc, cancelToken);
            }
        }

        /// <summary>
        /// For each rack configuration, runs the PI connection checks the first time its server
        /// name is seen, then always runs the rack-level tag and backfilling checks and sends them
        /// as a separate batch.
        /// </summary>
        private void ValidatePiServer(IList<AdapterDeviceRecordView> rackConfigs, Action<IList<ValidationStatus>> setValidationFunc, CancellationTokenSource cancelToken)
        {
            IList<string> checkedServerNames = new List<string>();
            foreach (var rackconfig in rackConfigs)
            {
                // IsRemoteDataSupported decides whether the backfilling status below is judged at
                // all or reported as NotApplicable.
                var piServerName = rackconfig["PIServerName"].ToString();
                bool isBackfillingSupported = Convert.ToBoolean(rackconfig["IsRemoteDataSupported"]);
                var componentName = string.Format("{0} [{1}]", piComponentName, piServerName);

                // Names are stored lowercased, so "PISRV" and "pisrv" are treated as one server
                // and connected to only once.
                if (!checkedServerNames.Contains(piServerName.ToLower()))
                {
                    try
                    {
                        // Returns rather than breaks, so a cancelled run also skips the rack-level
                        // batch of this and every later rack configuration.
                        if (cancelToken.IsCancellationRequested) return;

                        List<ValidationStatus> validationStatusList = new List<ValidationStatus>();
                        validationStatusList.Append(GetCanConnectPIServerResult(rackconfig, piServerName, componentName));
                        // Recorded only after the connection check returns, so if it throws, the
                        // next rack configuration naming the same server tries again.
                        checkedServerNames.Add(piServerName.ToLower());

                        setValidationFunc(validationStatusList);
                    }
                    catch (Exception e)
                    {
                        e.Log("Failed to validate af rack config record: " + rackconfig.Id.ToString());
                        setValidationFunc(new List<ValidationStatus>() { new ValidationStatus()
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = rackconfig.Id,
                            ComponentName = componentName,
                            ValidationResult = ValidationResultType.Failure,
                            ValidationText = "Validation Exception: " + e.Message
                        } });
                    }
                }

                // Runs for every rack configuration, including ones whose server was already
                // checked, because tag existence and permissions depend on each rack's own
                // configuration and alias.
                List<ValidationStatus> validationStatusListPiServerAndRackResult = new List<ValidationStatus>();
                validationStatusListPiServerAndRackResult.Append(GetPIServerAndRackResult(rackconfig, piServerName, isBackfillingSupported));

                setValidationFunc(validationStatusListPiServerAndRackResult);
            }
        }

        #endregion IValidae

        #region GetValidions

        /// <summary>
        /// Builds the AF server result set for one record. A version status is added only when the
        /// server is found. It is followed by eight statuses that are always added: found,
        /// connected, UOM units, UOM permissions, UOM database exists, database exists, database
        /// permissions and server permissions. If the server is unknown, the found status is a
        /// Failure and the other seven are NotApplicable.
        /// </summary>
        private IList<ValidationStatus> GetCanConnectAFServerResult(AdapterDeviceRecordView recordToValidate, string componentName)
        {
            IList<ValidationStatus> validationStatusList = new List<ValidationStatus>();

            var serverName = recordToValidate["AFServerName"].ToString();
            var afDatabaseName = recordToValidate["AFDatabaseName"].ToString();

            var afSystems = new PISystems();
            // Refreshes the list of known AF servers before the lookup, so that servers registered
            // since the list was last read are included.
            afSystems.Refresh(true);

            // Lookup by name gives null for a server the client does not know, and that null
            // decides the Found status and the NotApplicable outcome of the later checks.
            var piSystem = afSystems[serverName];

            var connected = false;
            var userName = string.Empty;
            var identityString = string.Empty;
            var uomDbExists = false;
            var uomDbContainAllSetpointUnits = false;
            var canCreateUomEntries = false;
            var existingDbFound = false;
            var canCreateDatabases = false;
            var canReadOrWriteDatabase = false;

            if (piSystem != null)
            {
                // Not wrapped in a try, so a connection failure propagates to Validate, which
                // replaces this record's whole result with one Failure status.
                piSystem.Connect();

                connected = piSystem.ConnectionInfo.IsConnected;
                userName = piSystem.CurrentUserName;
                identityString = piSystem.CurrentUserIdentityString;

                uomDbExists = piSystem.UOMDatabase != null;
                // UOM checks run only when the server has a UOM database; otherwise both stay
                // false, and the units and UOM permission statuses become Failure.
                if (piSystem.UOMDatabase != null)
                {
                    uomDbContainAllSetpointUnits = UomHasAllSetpointUnits(piSystem.UOMDatabase);
                    canCreateUomEntries = CanCreateUomEntries(piSystem.UOMDatabase);
                }

                var existingDatabase = piSystem.Databases[afDatabaseName];
                existingDbFound = existingDatabase != null;
                // Read whether or not the database exists, because creation rights decide the
                // outcome of the database-exists and server-permission statuses.
                canCreateDatabases = GetCreateDatabasePermissions(piSystem);

                if (existingDatabase != null)
                {
                    // Database-level rights are only meaningful for an existing database; for a
                    // missing one the permission status becomes NotApplicable.
                    canReadOrWriteDatabase = GetDatabasePermissions(existingDatabase);
                }

                validationStatusList.Append(new ValidationStatus()
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = recordToValidate.Id,
                    ComponentName = componentName,
                    ValidationResult = ValidationResultType.NotApplicable,
                    ValidationText = string.Format("ValidationAFServerVersion".Translate(), serverName, piSystem.ServerVersion)
                });
            }

            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = piSystem != null ? ValidationResultType.Success : ValidationResultType.Failure,
                ValidationText = string.Format("ValidationAFServerFound".Translate(), serverName)
            });

            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = piSystem != null ? (connected ? ValidationResultType.Success : ValidationResultType.Failure) : ValidationResultType.NotApplicable,
                ValidationText = string.Format("ValidationAFServerConnected".Translate(), serverName, identityString)
            });

            // Missing units are a Failure only if they also cannot be created: all units present
            // gives Success, missing but creatable gives NotApplicable, and missing and not
            // creatable gives Failure.
            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = piSystem != null ? (uomDbContainAllSetpointUnits ? ValidationResultType.Success : (canCreateUomEntries ? ValidationResultType.NotApplicable : ValidationResultType.Failure)) : ValidationResultType.NotApplicable,
                ValidationText = string.Format("ValidationAFUOMDatabaseContainsAllSetpointUnits".Translate())
            });

            // Mirror of the units status: write rights give Success, no rights but all units
            // already present give NotApplicable, and neither gives Failure.
            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = piSystem != null ? (canCreateUomEntries ? ValidationResultType.Success : (uomDbContainAllSetpointUnits ? ValidationResultType.NotApplicable : ValidationResultType.Failure)) : ValidationResultType.NotApplicable,
                ValidationText = string.Format("ValidationAFUOMDatabasePermissionsValidated".Translate())
            });

            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = piSystem != null ? (uomDbExists ? ValidationResultType.Success : ValidationResultType.Failure) : ValidationResultType.NotApplicable,
                ValidationText = string.Format("ValidationAFUOMDatabaseExists".Translate())
            });

            // A missing database counts as a Failure only when the user also cannot create
            // databases; if it can be created the status is NotApplicable.
            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = piSystem != null ? (existingDbFound ? ValidationResultType.Success : (canCreateDatabases ? ValidationResultType.NotApplicable : ValidationResultType.Failure)) : ValidationResultType.NotApplicable,
                ValidationText = string.Format("ValidationAFDatabaseAlreadyCreated".Translate(), afDatabaseName)
            });

            // Failure needs an existing database without rights; a database that does not exist
            // yet gives NotApplicable, because there is nothing to check.
            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = piSystem != null ? (canReadOrWriteDatabase ? ValidationResultType.Success : (!existingDbFound ? ValidationResultType.NotApplicable : ValidationResultType.Failure)) : ValidationResultType.NotApplicable,
                ValidationText = string.Format("ValidationAFDatabasePermissionsValidated".Translate(), afDatabaseName)
            });

            // Creation rights give Success; without them, an existing database makes the lack of
            // rights NotApplicable, and only a missing database with no creation rights is a
            // Failure.
            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = piSystem != null ? (canCreateDatabases ? ValidationResultType.Success : (existingDbFound ? ValidationResultType.NotApplicable : ValidationResultType.Failure)) : ValidationResultType.NotApplicable,
                ValidationText = string.Format("ValidationAFServerPermissionsValidated".Translate(), serverName)
            });

            return validationStatusList;
        }

        /// <summary>
        /// True only when the server-level Database security item exists and allows write; a null
        /// security object counts as no permission.
        /// </summary>
        private bool GetCreateDatabasePermissions(OSIsoft.AF.PISystem piSystem)
        {
            var createSec = piSystem.GetSecurity(AFSecurityItem.Database);
            var canCreateDatabases = createSec != null && createSec.CanWrite;
            Log.AtInfo("Validation: Has Database creation permission on " + piSystem.Name + ": " + canCreateDatabases.ToString());

            return canCreateDatabases;
        }

        /// <summary>
        /// Checks eight security items in a fixed order and folds them into one result with AND, so
        /// the answer is true only if every item allows write. Element, ElementTemplate and
        /// EventFrame must also allow data writes. Each log line shows that item's own result, not
        /// the running total, so the first false entry in the log explains a false return.
        /// </summary>
        private bool GetDatabasePermissions(OSIsoft.AF.AFDatabase db)
        {
            var security = db.GetSecurity(AFSecurityItem.Category);
            Log.AtInfo("Validation: Has Database Category permission on " + db.Name + ": " + security.CanWrite.ToString());
            var canCreateCategory = security.CanWrite;

            security = db.GetSecurity(AFSecurityItem.Default);
            Log.AtInfo("Validation: Has Database Default permission on " + db.Name + ": " + security.CanWrite.ToString());
            var canCreateDefaultConfig = canCreateCategory && security.CanWrite;

            security = db.GetSecurity(AFSecurityItem.Element);
            Log.AtInfo("Validation: Has Database Element permission on " + db.Name + ": " + (security.CanWrite && security.CanWriteData).ToString());
            var canCreateElements = canCreateDefaultConfig && security.CanWrite && security.CanWriteData;

            security = db.GetSecurity(AFSecurityItem.ElementTemplate);
            Log.AtInfo("Validation: Has Database ElementTemplate permission on " + db.Name + ": " + (security.CanWrite && security.CanWriteData).ToString());
            var canCreateElementTemplate = canCreateElements && security.CanWrite && security.CanWriteData;

            security = db.GetSecurity(AFSecurityItem.EnumerationSet);
            Log.AtInfo("Validation: Has Database EnumerationSet permission on " + db.Name + ": " + security.CanWrite.ToString());
            var canCreateEnumSet = canCreateElementTemplate && security.CanWrite;

            security = db.GetSecurity(AFSecurityItem.EventFrame);
            Log.AtInfo("Validation: Has Database EventFrame permission on " + db.Name + ": " + (security.CanWrite && security.CanWriteData).ToString());
            var canCreateEventFrames = canCreateEnumSet && security.CanWrite && security.CanWriteData;

            security = db.GetSecurity(AFSecurityItem.ReferenceType);
            Log.AtInfo("Validation: Has Database ReferenceType permission on " + db.Name + ": " + security.CanWrite.ToString());
            var canCreateRefType = canCreateEventFrames && security.CanWrite;

            security = db.GetSecurity(AFSecurityItem.AnalysisTemplate);
            Log.AtInfo("Validation: Has Database Analysis Template permission on " + db.Name + ": " + security.CanWrite.ToString());
            var canCreateAnalysisTemplates = canCreateRefType && security.CanWrite;

            return canCreateAnalysisTemplates;
        }

        /// <summary>
        /// Loads every Unit record from the template store and asks AFUOMBuilder whether each is
        /// present in the UOM database, matching under the current culture.
        /// </summary>
        private bool UomHasAllSetpointUnits(OSIsoft.AF.UnitsOfMeasure.UOMDatabase uomDatabase)
        {
            var _afDefaults = new AFUOMBuilder();
            var units = templateStore.All(new Unit()).ToList();
            return _afDefaults.AllUnitsAreInUomDatabase(units, uomDatabase, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Both read and write on the UOM database's Default item are needed; a null security
        /// object leaves the result false, and the log line is skipped.
        /// </summary>
        private bool CanCreateUomEntries(OSIsoft.AF.UnitsOfMeasure.UOMDatabase uomDatabase)
        {
            var canSaveUom = false;

            var uomSecurity = uomDatabase.GetSecurity(AFSecurityItem.Default);
            if (uomSecurity != null)
            {
                canSaveUom = uomSecurity.CanWrite && uomSecurity.CanRead;
                Log.AtInfo("Validation: UOM database can read and write permission: " + canSaveUom.ToString());
            }

            return canSaveUom;
        }

        /// <summary>
        /// Builds the rack-level statuses for one rack configuration. Any exception while gathering
        /// them is logged and leaves the flags at their defaults. When no rack configuration
        /// records are obtained, the result is an empty list, so no backfilling status is sent
        /// either.
        /// </summary>
        public IList<ValidationStatus> GetPIServerAndRackResult(AdapterDeviceRecordView rackConfig, string piServerName, bool checkIsBackfillingSupported)
        {
            IList<ValidationStatus> validationStatusList = new List<ValidationStatus>();

            var piServer = new PIServers();
            PIServer existingPI = null;

            var isBackfillingSupported = false;
            var ablilityToCreatePoints = false;
            IList<Record> rackConfigs = new List<Record>();

            var hasPIUserTablePermission = false;
            // Holds (expected tags, existing tags, missing tags); it stays (0,0,0) when the server
            // is not found or the counts cannot be computed.
            var eqPlusAnalyticsCount = new Tuple<int,int,int>(0,0,0); // <expectedTags, existingTags, missingTags>

            var groupingName = RackConfigValidator.GetRackGroupingLabel(rackConfig);
            try
            {
                if (piServer != null)
                {
                    // Refreshes the known PI servers before the lookup by name; the lookup gives
                    // null for an unknown server, which skips all checks below.
                    piServer.Refresh();
                    existingPI = piServer[piServerName];
                }
                if (existingPI != null)
                {
                    // Drops any existing connection and connects again, so the checks below run on
                    // a fresh connection.
                    existingPI.Disconnect();
                    existingPI.Connect(true);
                    // A failure of the feature query only logs an error; backfilling support then
                    // stays false and the remaining checks still run.
                    try
                    {
                        isBackfillingSupported = existingPI.Supports(PIServerFeature.SourceTag);
                    }
                    catch (Exception ex)
                    {
                        Log.AtError(string.Format("PIServer::Supports method failed with {0}", ex));
                    }
                    ablilityToCreatePoints = GetCanCreatePoints(existingPI);

                    var deviceType = rackConfig.Device.DeviceTypeEnum;
                    if (deviceType == DeviceType.SetpointConnector ||
                        deviceType == DeviceType.Smart ||
                        deviceType == DeviceType.Pcom)
                    {
                        // When PIAlias is non-empty it replaces the system record's rack name as
                        // the tag name prefix in both tag checks.
                        var alias = rackConfig["PIAlias"].ToString(); // imp.  PIAlias column

                        // SetpointConnector devices get their configuration from
                        // GetSetpointConnectorConfig. Smart and Pcom devices go through
                        // GetRackConfig, which turns a failure into an empty list and so into the
                        // early return below.
                        rackConfigs = (deviceType == DeviceType.SetpointConnector)
                            ? RackConfigValidator.GetSetpointConnectorConfig(rackConfig)
                            : GetRackConfig(rackConfig);

                        hasPIUserTablePermission = AllExistingTagsHavePermissions(existingPI, rackConfigs, alias);
                        eqPlusAnalyticsCount = GetDiscrepancyBetweenRackAndTags(existingPI, rackConfigs, alias);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate Pi Server: " + piServerName);
            }

            // An empty configuration, whether from an unknown server, an exception or no records,
            // returns no statuses at all.
            if (!rackConfigs.Any())
            {
                return validationStatusList;
            }

            if (CanAccessPiUserTable)
            {
                validationStatusList.Append(new ValidationStatus()
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = rackConfig.Id,
                    ComponentName = groupingName,
                    ValidationResult = rackConfigs.Any() ? (hasPIUserTablePermission ? ValidationResultType.Success : ValidationResultType.Failure) : ValidationResultType.NotApplicable,
                    ValidationText = string.Format("ValidationPIServerCanWriteToExistingTags".Translate(), piServerName)
                });

                // Missing tags count as a Failure only when the user cannot create points.
                // Example: counts (10, 8, 2) without PIPOINT write rights give Failure, but with
                // those rights give NotApplicable, since the missing tags can be created.
                validationStatusList.Append(new ValidationStatus()
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = rackConfig.Id,
                    ComponentName = groupingName,
                    ValidationResult = rackConfigs.Any() ? (eqPlusAnalyticsCount.Item3 == 0 ? ValidationResultType.Success : (ablilityToCreatePoints) ? ValidationResultType.NotApplicable : ValidationResultType.Failure) : ValidationResultType.NotApplicable,
                    ValidationText = string.Format("ValidationPIServerIsConfigurationReconciled".Translate(), piServerName, eqPlusAnalyticsCount.Item1, eqPlusAnalyticsCount.Item2, eqPlusAnalyticsCount.Item3, ablilityToCreatePoints)
                });
            }

                // Judged only when the rack supports remote data; otherwise it is NotApplicable
                // whatever the server reports.
                validationStatusList.Append(new ValidationStatus()
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = rackConfig.Id,
                    ComponentName = groupingName,
                    ValidationResult = checkIsBackfillingSupported ? (isBackfillingSupported ? ValidationResultType.Success : ValidationResultType.Failure) : ValidationResultType.NotApplicable,
                    ValidationText = string.Format("ValidationPIServerSupportsBackfilling".Translate(), piServerName)
                });

            return validationStatusList;
        }

        /// <summary>
        /// Connects to the PI server and reports a version status when the server is found, then
        /// found and connected. When CanAccessPiUserTable is set, it also reports point-creation
        /// rights and PIUSER read rights. Exceptions are caught here, so the statuses reflect
        /// whatever was gathered before the failure.
        /// </summary>
        private IList<ValidationStatus> GetCanConnectPIServerResult(AdapterDeviceRecordView rackConfig, string piServerName, string componentName)
        {
            IList<ValidationStatus> validationStatusList = new List<ValidationStatus>();

            var piServer = new PIServers();
            PIServer existingPI = null;
            var piOwner = string.Empty;

            var connected = false;
            var createdPointSucceeded = false;
            var readIdentities = false;

            try
            {
                if (piServer != null)
                {
                    piServer.Refresh();
                    existingPI = piServer[piServerName];
                }
                if (existingPI != null)
                {
                    existingPI.Disconnect();
                    // If this call throws, existingPI is already set, so the result reads Found
                    // Success with Connected Failure and no version status.
                    existingPI.Connect(true);

                    connected = existingPI.ConnectionInfo.IsConnected;
                    piOwner = existingPI.CurrentUserIdentityString;

                    // A missing point-creation right is reported later as NotApplicable, while
                    // missing identity read rights are reported as Failure.
                    createdPointSucceeded = GetCanCreatePoints(existingPI);
                    readIdentities = GetCanReadIdentities(existingPI);
                    validationStatusList.Append(new ValidationStatus()
                    {
                        Id = Guid.NewGuid(),
                        AssociatedRecordId = rackConfig.Id,
                        ComponentName = componentName,
                        ValidationResult = ValidationResultType.NotApplicable,
                        ValidationText = string.Format("ValidationPIServerVersion".Translate(), piServerName, existingPI.ServerVersion)
                    });
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate CanConnectPiserverResult: " + piServerName);
            }

            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = rackConfig.Id,
                ComponentName = componentName,
                ValidationResult = existingPI != null ? ValidationResultType.Success : ValidationResultType.Failure,
                ValidationText = string.Format("ValidationPIServerFound".Translate(), piServerName)
            });

            validationStatusList.Append(new ValidationStatus()
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = rackConfig.Id,
                ComponentName = componentName,
                ValidationResult = connected ? ValidationResultType.Success : ValidationResultType.Failure,
                ValidationText = string.Format("ValidationPIServerConnected".Translate(), piServerName, piOwner)
            });

            if (CanAccessPiUserTable)
            {
                validationStatusList.Append(new ValidationStatus()
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = rackConfig.Id,
                    ComponentName = componentName,
                    ValidationResult = createdPointSucceeded ? ValidationResultType.Success : ValidationResultType.NotApplicable,
                    ValidationText = string.Format("ValidationPIServerPermissions".Translate(), piServerName)
                });

                validationStatusList.Append(new ValidationStatus()
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = rackConfig.Id,
                    ComponentName = componentName,
                    ValidationResult = readIdentities ? ValidationResultType.Success : ValidationResultType.Failure,
                    ValidationText = string.Format("ValidationPIServerReadIdentitiesPermissions".Translate(), piServerName)
                });
            }
            return validationStatusList;
        }

        /// <summary>
        /// Looks up the PIUSER table security and parses its security string into identity and
        /// rights pairs. It returns true when any pair names one of the current user's identities
        /// with Read or ReadWrite. Name matches are exact and case-sensitive, and any error or a
        /// missing table gives false.
        /// </summary>
        private bool GetCanReadIdentities(PIServer piServer)
        {
            var canReadIdentities = false;

            try
            {
                var piUsers = piServer.DatabaseSecurities.FirstOrDefault(db => db.Name == "PIUSER");
                if (piUsers != null)
                {
                    Log.AtInfo("Validation: PIUser Table: " + piUsers.SecurityString);
                    var table = PIDatabaseSecurity.GetSecurityRights(piUsers.SecurityString);
                    piServer.CurrentUserIdentities.Each(id => Log.AtInfo("Validation: PiServer (" + piServer.Name + ") Identity: " + id.Name));
                    table.Each(priv => Log.AtInfo("Validation: PiUser privilege: " + priv.Key + "::" + priv.Value.ToString()));
                    // Example: entries {"piadmins": ReadWrite, "World": Read} with a current
                    // identity "World" give true through the second entry.
                    canReadIdentities = table.Any(priv => piServer.CurrentUserIdentities.Any(id => id.Name == priv.Key) && (priv.Value == AFSecurityRights.Read || priv.Value == AFSecurityRights.ReadWrite));
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate - CanReadIdentities: " + piServer.Name);
            }

            return canReadIdentities;
        }

        /// <summary>
        /// Same approach as GetCanReadIdentities but on the PIPOINT table and requiring Write or
        /// ReadWrite, which is the right needed to create points.
        /// </summary>
        private bool GetCanCreatePoints(PIServer piServer)
        {
            var ableToCreatePoints = false;

            try
            {
                var piPoints = piServer.DatabaseSecurities.FirstOrDefault(db => db.Name == "PIPOINT");
                if (piPoints != null)
                {
                    Log.AtInfo("Validation: PIPoint Table: " + piPoints.SecurityString);
                    var table = PIDatabaseSecurity.GetSecurityRights(piPoints.SecurityString);
                    piServer.CurrentUserIdentities.Each(id => Log.AtInfo("Validation: PiServer (" + piServer.Name + ") Identity: " + id.Name));
                    table.Each(priv => Log.AtInfo("Validation: PIPoint privilege: " + priv.Key + "::" + priv.Value.ToString()));
                    ableToCreatePoints = table.Any(priv => piServer.CurrentUserIdentities.Any(id => id.Name == priv.Key) && (priv.Value == AFSecurityRights.Write || priv.Value == AFSecurityRights.ReadWrite));
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate - CanCreatePoints: " + piServer.Name);
            }

            return ableToCreatePoints;
        }

        /// <summary>
        /// Wraps the rack configuration lookup so that a failure is logged and yields an empty
        /// list, which GetPIServerAndRackResult treats as nothing to validate.
        /// </summary>
        private IList<Record> GetRackConfig(AdapterDeviceRecordView rackConfig)
        {
            IList<Record> rackConfigs = new List<Record>();
            try
            {
                rackConfigs = RackConfigValidator.GetRackConfigForValidation(rackConfig);
            }
            catch (Exception ex)
            {
                ex.Log("Could not get rack configuration for tag validation");
            }

            return rackConfigs;
        }

        /// <summary>
        /// Checks every existing PI point for the rack and stops at the first point that fails. A
        /// passing point needs datasecurity read and write, ptsecurity read and write, and
        /// archiving on. Each right must be held by one of the current user's identities. A
        /// configuration with no SystemRecord, or any exception, gives false.
        /// </summary>
        private bool AllExistingTagsHavePermissions(PIServer piServer, IList<Record> configRecords, string alias)
        {
            var hasPermission = false;
            try
            {
                var allPointsHavePermission = true;

                var piTagManager = new PIMan(codePage);
                var existingPIPoints = new List<PIPoint>();

                // The SystemRecord supplies the rack name used as the tag prefix when no alias is
                // set; without one the method returns false.
                var systemRecord = (SystemRecord)configRecords.FirstOrDefault(rec => rec is SystemRecord);
                if (systemRecord != null)
                {
                    // If no existing points match, the loop does not run and
                    // allPointsHavePermission stays true, so a rack with no tags yet passes.
                    foreach (var ePoint in SetpointPiManager.GetExistingPoints(alias.IsNotNullOrEmpty() ? alias : systemRecord.RackName, piServer, piTagManager))
                    {
                        var attributes = ePoint.GetAttributes(new[] { "datasecurity", "ptsecurity", "archiving" });
                        // All three attributes must come back; a point missing any of them fails
                        // the whole check immediately.
                        if (attributes.Count != 3)
                        {
                            Log.AtError("Validating PiPoint: " + ePoint.Name + " failed.  Did not contain all attributes: datasecurity, ptsecurity, archiving");
                            allPointsHavePermission = false;
                            break;
                        }

                        var readData = false;
                        var writeData = false;
                        var readPoint = false;
                        var writePoint = false;
                        var archive = false;
                        foreach (var attr in attributes)
                        {
                            // Attribute keys are compared ignoring case, and each rights string is
                            // parsed into identity and rights pairs before matching against the
                            // current identities.
                            if (string.Compare(attr.Key, "datasecurity", true) == 0)
                            {
                                var securityRights = PIDatabaseSecurity.GetSecurityRights(attr.Value.ToString());
                                readData = securityRights.Any(priv => {
                                    var matchedIdentity = piServer.CurrentUserIdentities.Any(id => priv.Key == id.Name);
                                    if (matchedIdentity)
                                    {
                                        matchedIdentity = priv.Value == AFSecurityRights.Read || priv.Value == AFSecurityRights.ReadWrite;
                                    }

                                    return matchedIdentity;
                                });
                                writeData = securityRights.Any(priv =>
                                {
                                    var matchedIdentity = piServer.CurrentUserIdentities.Any(id => priv.Key == id.Name);
                                    if (matchedIdentity)
                                    {
                                        matchedIdentity = priv.Value == AFSecurityRights.Write || priv.Value == AFSecurityRights.ReadWrite;
                                    }

                                    return matchedIdentity;
                                });
                            }
                            else if (string.Compare(attr.Key, "ptsecurity", true) == 0)
                            {
                                var securityRights = PIDatabaseSecurity.GetSecurityRights(attr.Value.ToString());
                                readPoint = securityRights.Any(priv =>
                                {
                                    var matchedIdentity = piServer.CurrentUserIdentities.Any(id => priv.Key == id.Name);
                                    if (matchedIdentity)
                                    {
                                        matchedIdentity = priv.Value == AFSecurityRights.Read || priv.Value == AFSecurityRights.ReadWrite;
                                    }

                                    return matchedIdentity;
                                });
                                writePoint = securityRights.Any(priv =>
                                {
                                    var matchedIdentity = piServer.CurrentUserIdentities.Any(id => priv.Key == id.Name);
                                    if (matchedIdentity)
                                    {
                                        matchedIdentity = priv.Value == AFSecurityRights.Write || priv.Value == AFSecurityRights.ReadWrite;
                                    }

                                    return matchedIdentity;
                                });
                            }
                            else if (string.Compare(attr.Key, "archiving", true) == 0)
                            {
                                // Convert.ToBoolean reads the archiving value; a value it cannot
                                // convert throws, and the outer catch turns that into false.
                                archive = Convert.ToBoolean(attr.Value);
                            }
                        }

                        // Every flag starts false, so a right that is not granted to any current
                        // identity fails the point, as does archiving being off.
                        if (!(readData && writeData && readPoint && writePoint && archive))
                        {
                            Log.AtError("Validating PiPoint: " + ePoint.Name + " failed. ReadData: " + readData.ToString() + " WriteData: " + writeData.ToString() + " ReadPoint: " + readPoint.ToString() + " WritePoint: " + writePoint.ToString() + " Archive: " + archive.ToString());
                            allPointsHavePermission = false;
                            break;
                        }
                    }

                    hasPermission = allPointsHavePermission;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate AllExistingTagsHavePermissions: " + piServer.Name);
                hasPermission = false;
            }

            return hasPermission;
        }

        /// <summary>
        /// Counts the tag names expected for the rack, the existing points found by prefix, and the
        /// missing points. Without a SystemRecord, or on any exception, the result stays (0,0,0),
        /// because the tuple is only assigned after all three counts succeed.
        /// </summary>
        private Tuple<int,int,int> GetDiscrepancyBetweenRackAndTags(PIServer piServer, IList<Record> configRecords, string alias)
        {
            Tuple <int, int, int> eqPlusAnalyticsCount = new Tuple<int,int,int>( 0,0,0);
            try
            {
                var piTagManager = new PIMan(codePage);
                IList<PIPoint> existingPIPoints = new List<PIPoint>();

                IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> enumerationSetMap = new Dictionary<Guid, IDictionary<SetpointTagType, PIPoint>>();

                var systemRecord = (SystemRecord)configRecords.FirstOrDefault(rec => rec is SystemRecord);
                if (systemRecord != null)
                {
                    var rackName = alias.IsNotNullOrEmpty() ? alias : systemRecord.RackName;
                    existingPIPoints = SetpointPiManager.GetExistingPoints(rackName, piServer, piTagManager);
                    // Expected names come from the configuration records alone, since empty
                    // measurement and waveform lists are passed, and they are built with the local
                    // machine name.
                    var expectedTagNames = SetpointPiManager.GetExpectedTagNameMap(configRecords, resolver, codePage, systemRecord.Id, rackName, Environment.MachineName, new List<Measurement>(), new List<Waveform>());
                    // The enumeration set map starts empty and is never read afterwards, and each
                    // missing tag is logged at info level.
                    var missingTags = SetpointPiManager.GetMissingPoints(enumerationSetMap, expectedTagNames, piServer, piTagManager, existingPIPoints);
                    missingTags.Each(tag => Log.AtInfo("Validation: Missing PI tags: " + tag));


                    // Each expected entry holds a list of tuples whose second item is a tag name;
                    // all names are flattened into one list before counting.
                    List<string> expectedPiPoints = new List<string>();
                    foreach ( var eTag in expectedTagNames)
                    {
                        foreach ( var tagTypeList in eTag.Value)
                        {
                            expectedPiPoints.Add(tagTypeList.Item2); 
                        }
                    }
                    // Example: expected names A, B, B and C give 3 distinct tags, and with 2
                    // existing and 1 missing the result is (3, 2, 1).
                    eqPlusAnalyticsCount = new Tuple<int, int, int>(expectedPiPoints.Distinct().Count(), existingPIPoints.Count(), missingTags.Count());
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate GetDiscrepancyBetweenRackAndTags: " + piServer.Name);
            }

            return eqPlusAnalyticsCount;
        }
        #endregion GetValidions
    }
}
