/*
 * Checks each distinct PI System adapter record's AF server, AF database and the PI servers that
 * database references, and reports what it finds as validation statuses. Validate first narrows
 * the input through GetAFRecordsToValidate. For each remaining record it either reports that
 * collection is disabled, or checks the AF SDK version and, when that passes, works through the AF
 * server, the database, its permissions, its service elements and the PI servers named on its rack
 * elements. Each PI server is reconnected and its PIPOINT and PIUSER security tables are compared
 * with the current user's identities. Results reach the caller through the supplied callback, at
 * most once per record.
 */
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.Search;
using Normevex.Core;
using Normevex.Core.DataTranslator;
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
using System.Net.Sockets;
using System.Threading;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Implements IValidate. Id, GetValidationCount and Validate all use the same de-duplicated
    /// record set, so the count matches the number of callback calls unless cancellation stops the
    /// run early.
    /// </summary>
    [KnownAssembly("Normevex.CoreDisplay.Adapter.AF.AFRecipValidator")]
    public class AFRecipValidator : IValidate
    {
        /// <summary>
        /// Built once, when the type is initialised, from two translated parts. It is used as Id
        /// and as the prefix of every component name, so changing it renames every status this
        /// class produces.
        /// </summary>
        public static string afComponentName = "RECIPSCALAR".Translate() + " " + "AF".Translate();

        public const float MinimumAFSDKNeeded = 2.100005f;

        /// <summary>
        /// Set by the caller before Validate runs. If it is left at its default of 0, every enabled
        /// record gets an SDK Warning and no server checks are run.
        /// </summary>
        public float AFSDKVersion { get; set; }

        /// <summary>
        /// Keeps only AdapterDeviceRecordView records whose device is a PI System, one per
        /// server-and-database pair. The first record seen for each pair is the one kept.
        /// </summary>
        private IList<AdapterDeviceRecordView> GetAFRecordsToValidate(IList<Record> recordList)
        {
            // Holds the "server:database" keys already taken. A list scan is used, so each record
            // costs one pass over the keys seen so far.
            IList<String> afServers = new List<String>();
            IList<AdapterDeviceRecordView> afRecordsToValidate = new List<AdapterDeviceRecordView>();

            foreach (var record in recordList)
            {
                AdapterDeviceRecordView adapterRecord = record as AdapterDeviceRecordView;

                // Records of any other type, or of any other device type, are dropped silently.
                // They produce neither a count nor a status.
                if (adapterRecord != null && adapterRecord.Device.DeviceTypeEnum == DeviceType.PiSystem)
                {
                    //Make sure only one of each AF Server+DB to validate
                    string afServerDbStr = adapterRecord["AFServerName"]?.ToString() + ":" + adapterRecord["AFDatabaseName"]?.ToString();

                    // The comparison ignores case. For example, "srv1:Plant" followed by
                    // "SRV1:plant" keeps only the first record. A record with both names missing
                    // forms the key ":", and it is de-duplicated like any other key.
                    if (afServers.All(x => string.Compare(afServerDbStr, x, true) != 0))
                    {
                        afServers.Add(afServerDbStr);
                        afRecordsToValidate.Add(adapterRecord);
                    }
                }
            }

            return afRecordsToValidate;
        }

        public string Id { get { return afComponentName; } }

        /// <summary>
        /// The de-duplication runs again here rather than being cached, so the count reflects the
        /// list exactly as it is passed in.
        /// </summary>
        public int GetValidationCount(IList<Record> recordList)
        {
            return GetAFRecordsToValidate(recordList).Count();
        }

        /// <summary>
        /// Runs the records one at a time. Each record produces a single callback with its own
        /// status list, or a single Warning status if anything in its checks throws.
        /// </summary>
        public void Validate(IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, CancellationTokenSource cancelToken)
        {
            var recordsToValidate = GetAFRecordsToValidate(recordList);

            foreach (var recordToValidate in recordsToValidate)
            {
                // As in the de-duplication step, this indexer read is null-guarded. A missing server
                // name leaves an empty part in the component name.
                var afServerName = recordToValidate["AFServerName"]?.ToString();
                // Convert.ToBoolean turns a null value into false, so a missing setting counts as
                // disabled. This line runs before the try block, so a conversion failure leaves
                // Validate instead of becoming a status.
                var isRecipScalarService = Convert.ToBoolean(recordToValidate["RecipScalarsEnabled"]);

                // For example, a server named "srv1" gives "<afComponentName> [srv1]". Every
                // status for this record, including the nested PI server ones, carries this name.
                var componentName = string.Format("{0} [{1}]", afComponentName, afServerName);

                try
                {
                    // Returns rather than continues, so once cancellation is requested the current
                    // record and all later records produce no callback.
                    if (cancelToken.IsCancellationRequested == true) { return; }

                    List<ValidationStatus> statuses = new List<ValidationStatus>();

                    if (isRecipScalarService)
                    {
                        // A version of 2.08 or above passes. Anything lower yields only the
                        // Warning status below, and the connection checks are skipped.
                        var hasCorrectSDK = AFSDKVersion >= 2.08f;

                        statuses.Append(new ValidationStatus
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = recordToValidate.Id,
                            ComponentName = componentName,
                            ValidationResult = hasCorrectSDK ? ValidationResultType.Pass : ValidationResultType.Warning,
                            ValidationText = string.Format("ValidationAFSDK".Translate(), "ValidationAFSDKReasonRecipCalculation".Translate(), MinimumAFSDKNeeded, AFSDKVersion),
                        });

                        // The AF server checks only run after the SDK check passes, because they
                        // use AF SDK calls such as PISystems and AFSearch.
                        if (hasCorrectSDK)
                        {
                            statuses.Append(GetCanConnectAFServerResult(recordToValidate, componentName));
                        }
                    }
                    else
                    {
                        // When collection is disabled, the record gets one Info status and no
                        // connection is attempted.
                        statuses.Append(new ValidationStatus
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = recordToValidate.Id,
                            ComponentName = componentName,
                            ValidationResult = ValidationResultType.Info,
                            ValidationText = "CollectionDisabled".Translate()
                        });
                    }

                    setValidationFunc(statuses);
                }
                catch (Exception ex)
                {
                    // Any exception from the AF server checks ends up here, including one from
                    // Connect. The partial statuses built so far are discarded in favour of this
                    // single Warning.
                    ex.Log("Failed to validate af destination record: " + recordToValidate.Id);

                    setValidationFunc(new List<ValidationStatus>()
                    {
                        new ValidationStatus
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = recordToValidate.Id,
                            ComponentName = componentName,
                            ValidationResult = ValidationResultType.Warning,
                            ValidationText = "Validation Exception: " + ex.Message
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Builds the AF server statuses in a fixed order. Database-level results (the PI server
        /// count, each PI server, then the server version) come first. Then come found, connected,
        /// database exists, permissions and recip configuration, which are built even when the
        /// server is not found.
        /// </summary>
        private IList<ValidationStatus> GetCanConnectAFServerResult(AdapterDeviceRecordView recordToValidate, string componentName)
        {
            IList<ValidationStatus> statuses = new List<ValidationStatus>();

            // These reads have no null guard, unlike the ones used for de-duplication.
            var afServerName = recordToValidate["AFServerName"].ToString();
            var afDbName = recordToValidate["AFDatabaseName"].ToString();

            PISystems piSystems = new PISystems();

            // The known PI systems are refreshed before the lookup, so the name is matched against
            // the current list of systems.
            piSystems.Refresh(true);

            PISystem afServer = piSystems[afServerName];

            // These flags start false, so any check that cannot run, such as a missing server or
            // database, is reported with a negative result rather than skipped.
            bool canConnect = false;
            string currentUser = string.Empty;
            string currentUserString = string.Empty;
            bool databaseExists = false;
            bool databasePermissionsValid = false;
            bool canCmsConfigureRecips = false;

            if (afServer != null)
            {
                afServer.Connect();
                canConnect = afServer.ConnectionInfo.IsConnected;
                currentUser = afServer.CurrentUserName;
                currentUserString = afServer.CurrentUserIdentityString;

                // A null result means the database name is not found on the server. The
                // permission, service and PI server checks then stay false and produce no
                // database-level statuses.
                AFDatabase afDb = afServer.Databases[afDbName];

                databaseExists = afDb != null;
                if (databaseExists == true )
                {
                    databasePermissionsValid = GetDatabasePermissions(afDb);

                    canCmsConfigureRecips = GetCanCmsConfigureRecips(afDb);

                    // An empty list yields a Warning for the count status and no per-server
                    // statuses.
                    var piServers = GetPiServerList(afDb);
                   
                    statuses.Append(new ValidationStatus
                    {
                        Id = Guid.NewGuid(),
                        AssociatedRecordId = recordToValidate.Id,
                        ComponentName = componentName,
                        ValidationResult = piServers.Count > 0 ? ValidationResultType.Pass : ValidationResultType.Warning,
                        ValidationText = string.Format(
                           "ValidationAFDatabaseHasExistingPIServers".Translate(),
                           afDb.Name,
                           piServers.Count)
                    });


                    foreach (PIServer piServer in piServers)
                    {
                        statuses.Append(GetCanConnectPIServerResult(piServer, recordToValidate.Id, componentName));
                    }
                }

                // The version is reported as Info only, so it never changes the overall pass or
                // warning outcome.
                statuses.Append(new ValidationStatus
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = recordToValidate.Id,
                    ComponentName = componentName,
                    ValidationResult = ValidationResultType.Info,
                    ValidationText = string.Format(
                        "ValidationAFServerVersion".Translate(),
                        afServerName,
                        afServer.ServerVersion)
                });
            }


            // When the server lookup fails, this status and the next three are Warnings, because
            // their flags were never set.
            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = afServer != null ? ValidationResultType.Pass : ValidationResultType.Warning,
                ValidationText = string.Format(
                    "ValidationAFServerFound".Translate(),
                    afServerName)
            });

            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = canConnect ? ValidationResultType.Pass : ValidationResultType.Warning,
                ValidationText = string.Format(
                   "ValidationAFServerConnected".Translate(),
                   afServerName,
                   currentUserString)
            });

            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = databaseExists ? ValidationResultType.Pass : ValidationResultType.Warning,
                ValidationText = string.Format(
                   "ValidationAFDatabaseAlreadyCreated".Translate(),
                   afDbName)
            });

            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = databasePermissionsValid ? ValidationResultType.Pass : ValidationResultType.Warning,
                ValidationText = string.Format(
                   "ValidationAFDatabasePermissionsValidated".Translate(),
                   afDbName)
            });

            // A missing recip configuration is reported as Info rather than Warning. A database
            // whose service elements lack the attribute therefore does not count as a failure.
            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = canCmsConfigureRecips ? ValidationResultType.Pass : ValidationResultType.Info,
                ValidationText = string.Format(
                   "ValidationAFDatabaseCanCmsConfigureRecips".Translate(),
                   afDbName)
            });

            return statuses;
        }

        /// <summary>
        /// Collects the distinct PI servers named on rack elements. The attribute to read comes
        /// from PropertyMap's mapping of "PI Server Name" for the current culture.
        /// </summary>
        private IList<PIServer> GetPiServerList(AFDatabase db)
        {
            var propertyMap = new PropertyMap(CultureInfo.CurrentCulture);
            string attName = propertyMap.GetMappedPath("PI Server Name");

            IList<PIServer> piServers = new List<PIServer>();

            // Only the first template carrying the rack category is used. If none has it, the list
            // stays empty.
            AFElementTemplate rackTemplate = db.ElementTemplates.FirstOrDefault(x => x.Categories.Contains("Setpoint.Category.Element.Rack"));
            if (rackTemplate != null)
            {
                // The filters restrict the search to elements of the rack template, sorted
                // ascending by name. Their order fixes the order in which servers are found.
                IList<AFSearchTokenBase> filters = new List<AFSearchTokenBase>
                {
                    new AFSearchFilterToken(AFSearchFilter.Name, string.Empty),
                    new AFSearchFilterToken(AFSearchFilter.Order, AFSortOrder.Ascending.ToString()),
                    new AFSearchFilterToken(AFSearchFilter.SortField, AFSortField.Name.ToString()),
                    new AFSearchFilterToken(AFSearchFilter.Template, rackTemplate.Name)
                };

                var results = AFHelper.AFElementSearch(int.MaxValue, db, "Find Rack Elements For Recip Scalars: " + (rackTemplate != null ? rackTemplate.Name : "<none>"), filters);

                foreach (var rackElem in results)
                {
                    // Elements without the mapped attribute, with a null value, or whose name does
                    // not resolve through PIServer.FindPIServer are skipped without a status.
                    var piServerNameAttrib = rackElem.Attributes[attName];

                    if (piServerNameAttrib != null)
                    {
                        var piServerName = piServerNameAttrib.GetValue();

                        if (piServerName != null && piServerName.Value != null)
                        {
                            var piServer = PIServer.FindPIServer(piServerName.Value.ToString());

                            if (piServer != null)
                            {
                                // Servers are compared by ID, so two racks naming the same server
                                // add it once. For example, racks naming "pi1", "pi1" and "pi2"
                                // give two servers.
                                if (piServers.All(x => x.ID != piServer.ID))
                                {
                                    piServers.Add(piServer);
                                }
                            }
                        }
                    }
                }
            }

            return piServers;
        }

        /// <summary>
        /// Returns true as soon as any service element has an attribute named "Recip Calculation
        /// Enabled". Only the attribute's presence is checked, and its value is never read.
        /// </summary>
        private bool GetCanCmsConfigureRecips(AFDatabase db)
        {
            bool canCmsConfigureRecips = false;

            // Only the first template carrying the service category is searched. With no such
            // template, the result is false.
            AFElementTemplate serviceTemplate = db.ElementTemplates.FirstOrDefault(x => x.Categories.Contains("Setpoint.Category.Element.Service"));
            if (serviceTemplate != null)
            {
                IList<AFSearchTokenBase> filters = new List<AFSearchTokenBase>
                {
                    new AFSearchFilterToken(AFSearchFilter.Name, string.Empty),
                    new AFSearchFilterToken(AFSearchFilter.Order, AFSortOrder.Ascending.ToString()),
                    new AFSearchFilterToken(AFSearchFilter.SortField, AFSortField.Name.ToString()),
                    new AFSearchFilterToken(AFSearchFilter.Template, serviceTemplate.Name)
                };

                var results = AFHelper.AFElementSearch(int.MaxValue, db, "Find Service Elements For Recip Scalars: " + (serviceTemplate != null ? serviceTemplate.Name : "<none>"), filters);

                // The loop keeps running after a match, but the result can only go from false to
                // true.
                foreach (var serviceElem in results)
                {
                    if (serviceElem.Attributes.Contains("Recip Calculation Enabled"))
                    {
                        canCmsConfigureRecips = true;
                    }
                }
            }

            return canCmsConfigureRecips;
        }

        /// <summary>
        /// Checks write access on eight AF security items, chaining each result into the next so
        /// the method returns true only if all eight pass. Element, ElementTemplate and EventFrame
        /// also need CanWriteData, while the others need only CanWrite.
        /// </summary>
        private bool GetDatabasePermissions(AFDatabase db)
        {
            AFSecurity dbCategorySecurity = db.GetSecurity(AFSecurityItem.Category);
            // Each right is logged on its own, even after an earlier one has failed, so the log
            // shows exactly which items are missing.
            Log.AtInfo($"Validation: Has Database Category permission on {db.Name}: {dbCategorySecurity.CanWrite}");
            bool dbCategoryPermValid = dbCategorySecurity.CanWrite;

            AFSecurity dbDefaultSecurity = db.GetSecurity(AFSecurityItem.Default);
            Log.AtInfo($"Validation: Has Database Default permission on {db.Name}: {dbDefaultSecurity.CanWrite}");
            // Because of the chaining, a failed Category check makes every later flag false,
            // whatever those items' own rights are.
            bool dbDefaultPermValid = dbCategoryPermValid && dbDefaultSecurity.CanWrite;

            AFSecurity dbElementSecurity = db.GetSecurity(AFSecurityItem.Element);
            Log.AtInfo($"Validation: Has Database Element permission on {db.Name}: {dbElementSecurity.CanWrite && dbElementSecurity.CanWriteData}");
            bool dbElementPermValid = dbDefaultPermValid && (dbElementSecurity.CanWrite && dbElementSecurity.CanWriteData);

            AFSecurity dbElemTemplateSecurity = db.GetSecurity(AFSecurityItem.ElementTemplate);
            Log.AtInfo($"Validation: Has Database ElementTemplate permission on {db.Name}: {dbElemTemplateSecurity.CanWrite && dbElemTemplateSecurity.CanWriteData}");
            bool dbElemTemplatePermValid = dbElementPermValid && (dbElemTemplateSecurity.CanWrite && dbElemTemplateSecurity.CanWriteData);

            AFSecurity dbEnumSecurity = db.GetSecurity(AFSecurityItem.EnumerationSet);
            Log.AtInfo($"Validation: Has Database EnumerationSet permission on {db.Name}: {dbEnumSecurity.CanWrite}");
            bool dbEnumPermValid = dbElemTemplatePermValid && dbEnumSecurity.CanWrite;

            AFSecurity dbEventFrameSecurity = db.GetSecurity(AFSecurityItem.EventFrame);
            Log.AtInfo($"Validation: Has Database EventFrame permission on {db.Name}: {dbEventFrameSecurity.CanWrite && dbEventFrameSecurity.CanWriteData}");
            bool dbEventFramePermValid = dbEnumPermValid && (dbEventFrameSecurity.CanWrite && dbEventFrameSecurity.CanWriteData);

            AFSecurity dbRefTypeSecurity = db.GetSecurity(AFSecurityItem.ReferenceType);
            Log.AtInfo($"Validation: Has Database ReferenceType permission on {db.Name}: {dbRefTypeSecurity.CanWrite}");
            bool dbRefTypePermValid = dbEventFramePermValid && dbRefTypeSecurity.CanWrite;

            AFSecurity dbAnalysisSecurity = db.GetSecurity(AFSecurityItem.Analysis);
            Log.AtInfo($"Validation: Has Database Analysis Template permission on {db.Name}: {dbAnalysisSecurity.CanWrite}");
            bool dbAnalysisPermValid = dbRefTypePermValid && dbAnalysisSecurity.CanWrite;

            return dbAnalysisPermValid;
        }

        /// <summary>
        /// The componentId parameter receives the AF record's id and is used as AssociatedRecordId,
        /// so PI server statuses attach to the same record as the AF ones.
        /// </summary>
        private IList<ValidationStatus> GetCanConnectPIServerResult(PIServer piServer, Guid componentId, string componentName)
        {
            IList<ValidationStatus> statuses = new List<ValidationStatus>();

            var currentUserString = string.Empty;
            var canConnectPIServer = false;
            var canCreatePoints = false;
            var canReadIdentities = false;
            var hasCorrectFeatureSet = false;
            // Stays as the translated "Unknown" when piServer is null, and that text then appears
            // in every status below.
            string piServerName = "Unknown".Translate();

            try
            {
                if (piServer != null)
                {
                    piServerName = piServer.Name;

                    //Force Reconnect (it seems to reuse earlier connection when we need to update with this applications current windows credentials)
                    piServer.Disconnect();

                    // If connecting throws, the catch below leaves the remaining flags false. The
                    // five statuses after the catch are still built, so the record shows Warnings
                    // instead of losing the PI server entries.
                    piServer.Connect(true);

                    canConnectPIServer = piServer.ConnectionInfo.IsConnected;
                    currentUserString = piServer.CurrentUserIdentityString;

                    // The two permission helpers catch their own exceptions and return false. A
                    // permission lookup failure therefore does not stop the feature check that
                    // follows.
                    canCreatePoints = GetCanCreatePoints(piServer);

                    canReadIdentities = GetCanReadIdentities(piServer);

                    // The feature check looks only for UpdateValuesIdentity support. Its boolean
                    // result is also passed into the status text below.
                    hasCorrectFeatureSet = piServer.Supports(PIServerFeature.UpdateValuesIdentity);

                    // The version status is only built when every step above completes without
                    // throwing, so its absence in the results points to a failure during
                    // connection or the checks.
                    statuses.Append(new ValidationStatus
                    {
                        Id = Guid.NewGuid(),
                        AssociatedRecordId = componentId,
                        ComponentName = componentName,
                        ValidationResult = ValidationResultType.Info,
                        ValidationText = string.Format(
                            "ValidationPIServerVersion".Translate(),
                            piServerName,
                            piServer.ServerVersion)
                    });
                }
            }
            catch (Exception ex)
            {
                ex.Log($"Failed to validate CanConnectPiserverResult: {piServerName}");
            }

            // A null piServer gives a Warning here. The other statuses also show Warnings, because
            // every flag is still false.
            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = componentId,
                ComponentName = componentName,
                ValidationResult = piServer != null ? ValidationResultType.Pass : ValidationResultType.Warning,
                ValidationText = string.Format(
                    "ValidationPIServerFound".Translate(),
                    piServerName)
            });

            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = componentId,
                ComponentName = componentName,
                ValidationResult = canConnectPIServer ? ValidationResultType.Pass : ValidationResultType.Warning,
                ValidationText = string.Format(
                   "ValidationPIServerConnected".Translate(),
                    piServerName,
                   currentUserString)
            });

            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = componentId,
                ComponentName = componentName,
                ValidationResult = canCreatePoints ? ValidationResultType.Pass : ValidationResultType.Warning,
                ValidationText = string.Format(
                   "ValidationPIServerPermissions".Translate(),
                   piServerName)
            });

            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = componentId,
                ComponentName = componentName,
                ValidationResult = canReadIdentities ? ValidationResultType.Pass : ValidationResultType.Warning,
                ValidationText = string.Format(
                    "ValidationPIServerReadIdentitiesPermissions".Translate(),
                    piServerName)
            });

            statuses.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = componentId,
                ComponentName = componentName,
                ValidationResult = hasCorrectFeatureSet ? ValidationResultType.Pass : ValidationResultType.Warning,
                ValidationText = string.Format(
                   "ValidationPIServerMeetsMinimumFeatureSet".Translate(),
                   piServerName,
                   hasCorrectFeatureSet)
            });

            return statuses;
        }

        /// <summary>
        /// Reads the PIUSER table's security string and returns true if any entry names one of the
        /// current user's identities with Read or ReadWrite rights. If the table is missing, or
        /// reading it throws, the result is false.
        /// </summary>
        private bool GetCanReadIdentities(PIServer piServer)
        {
            bool canReadIdentity = false;

            try
            {
                PIDatabaseSecurity piUser = piServer.DatabaseSecurities.FirstOrDefault(db => db.Name == "PIUSER");
                if (piUser != null)
                {
                    Log.AtInfo($"Validation: PIUser Table: {piUser.SecurityString}");

                    var comparePropSecurities = PIDatabaseSecurity.GetSecurityRights(piUser.SecurityString);

                    // The identities and the parsed rights are logged separately so a failed match
                    // can be traced from the log.
                    piServer.CurrentUserIdentities.Each(id =>
                    {
                        Log.AtInfo($"Validation: PiServer ({piServer.Name}) Identity: {id.Name}");
                    });

                    comparePropSecurities.Each(priv =>
                    {
                        Log.AtInfo($"Validation: PiUser privilege: {priv.Key}::{priv.Value}");
                    });

                    // Identity names must match exactly with ==, and the rights must equal Read or
                    // ReadWrite. For example, entries {piadmins: ReadWrite, PIWorld: Read} with
                    // the identities [PIWorld] give true through the PIWorld entry.
                    canReadIdentity = comparePropSecurities.Any(priv => piServer.CurrentUserIdentities.Any(id => id.Name == priv.Key) && (priv.Value == AFSecurityRights.Read || priv.Value == AFSecurityRights.ReadWrite));
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate - CanReadIdentities: " + piServer.Name);
            }

            return canReadIdentity;
        }

        /// <summary>
        /// Does the same check against the PIPOINT table, but needs Write or ReadWrite. For
        /// example, {PIWorld: Read} with the identities [PIWorld] gives false.
        /// </summary>
        private bool GetCanCreatePoints(PIServer piServer)
        {
            bool canCreatePoint = false;

            try
            {
                PIDatabaseSecurity piPoint = piServer.DatabaseSecurities.FirstOrDefault(db => db.Name == "PIPOINT");
                if (piPoint != null)
                {
                    Log.AtInfo($"Validation: PIPoint Table: {piPoint.SecurityString}");

                    var comparePropSecurities = PIDatabaseSecurity.GetSecurityRights(piPoint.SecurityString);

                    piServer.CurrentUserIdentities.Each(id =>
                    {
                        Log.AtInfo($"Validation: PiServer ({piServer.Name}) Identity: {id.Name}");
                    });

                    comparePropSecurities.Each(priv =>
                    {
                        Log.AtInfo($"Validation: PIPoint privilege: {priv.Key}::{priv.Value}");
                    });

                    // Only an exact Write or ReadWrite value matches the current user's identity
                    // names. Read-only entries never grant point creation here.
                    canCreatePoint = comparePropSecurities.Any(priv => piServer.CurrentUserIdentities.Any(id => id.Name == priv.Key) && (priv.Value == AFSecurityRights.Write || priv.Value == AFSecurityRights.ReadWrite));
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate - CanCreatePoints: " + piServer.Name);
            }

            return canCreatePoint;
        }
    }
}
