/*
 * Validates the AF side of spectral band collection for PI System device records and reports the
 * results through a callback. Records are first reduced to one per distinct AF server and database
 * pair. For each remaining record with spectral bands enabled, the code checks the AF SDK version.
 * If the version is high enough, it connects to the AF server and database and checks write
 * permissions, service elements and the PI servers named on rack elements. Each PI server is
 * reconnected and checked for point-creation rights, identity-read rights and feature support, and
 * every check becomes a ValidationStatus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.Search;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// The attribute carries the full type name as a string, so it must be kept in step if the
    /// class is renamed or moved.
    /// </summary>
    [KnownAssemblyAttribute("Normevex.CoreDisplay.Adapter.AF.AFSpectralBandValidator")]
    public class AFSpectralBandValidator
    : IValidate
    {
        public const float MinimumAFSDKNeeded = (float)2.100005;

        /// <summary>
        /// A static initializer, so the translated text is fixed the first time the type is used
        /// and is shared by every instance.
        /// </summary>
        public static string afComponentName = string.Concat("SPECTRALBAND".Translate(), " ", "AF".Translate());
        
        /// <summary>
        /// Set by the caller before Validate runs; if it is left at its default of 0, the version
        /// check fails and no AF or PI connection checks are attempted.
        /// </summary>
        public float AFSDKVersion{get;set;}

        /// <summary>
        /// Both GetValidationCount and Validate use this filter, so the count reported up front
        /// matches the number of records Validate processes.
        /// </summary>
        private IList<AdapterDeviceRecordView> GetAFRecordsToValidate(IList<Record> recordList)
        {
            IList<string> pass = new List<string>();
            IList<AdapterDeviceRecordView> AFRecords = new List<AdapterDeviceRecordView>();

            foreach (var record in recordList)
            {
                var view = record as AdapterDeviceRecordView;
                // Only AdapterDeviceRecordView records whose device is a PI System qualify; other
                // record types and device types are skipped silently.
                if ((view != null) && view.Device.DeviceTypeEnum == DeviceType.PiSystem)
                {
                    // The key joins server and database as "server:database"; a missing field
                    // becomes empty, so a record with neither yields just ":".
                    var key = view["AFServerName"]?.ToString() + ":" + view["AFDatabaseName"]?.ToString();
                    // The comparison ignores case, so "srv1:DB" and "SRV1:db" count as one pair:
                    // the first record is kept and later duplicates are dropped.
                    if (pass.All(x => string.Compare(key, x, true) != 0))
                    {

                     pass.Add(key);
                     AFRecords.Add(view);
                    }
                }
            }

            return AFRecords;
        }

        /// <summary>
        /// Returns the shared component name with no server suffix; per-record statuses use the
        /// suffixed form built in Validate.
        /// </summary>
        public string Id
        {
            get { return afComponentName; }
        }

        /// <summary>
        /// Counts distinct server and database pairs, not statuses; Validate can report several
        /// statuses per record.
        /// </summary>
        public int GetValidationCount(IList<Record> recordList)
        {
            var recordsToValidate = GetAFRecordsToValidate(recordList);
            
            return recordsToValidate.Count;
        }

        /// <summary>
        /// Each record's statuses are delivered in one callback call, so the caller receives
        /// results record by record as they are produced.
        /// </summary>
        public void Validate(IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, System.Threading.CancellationTokenSource cancelToken)
        {
            var recordsToValidate = GetAFRecordsToValidate(recordList);

            foreach (var recordToValidate in recordsToValidate)
            {
                string afServerName = recordToValidate["AFServerName"]?.ToString();
                // Convert.ToBoolean on a null object returns false, so a record without this field
                // is treated as disabled.
                bool SpectralBandEnabled = Convert.ToBoolean(recordToValidate["SpectralBandEnabled"]);
                // For example, a server named "AF01" gives "<translated component name> [AF01]",
                // which tells results from different servers apart.
                string componentName = string.Format("{0} [{1}]", afComponentName, afServerName);
                try
                {
                    // The token is checked once per record before any work. After a cancel, the
                    // remaining records get no status at all, not even a failure.
                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }
                    
                    var currentResults = new List<ValidationStatus>();
                    if (SpectralBandEnabled)
                    {
                        // The pass or fail result comes from comparing AFSDKVersion with 2.08; a
                        // failure here also skips every connection check below.
                        bool isMinumumVersion = AFSDKVersion >= 2.08f;
                        // Validate AFSDK Version is above minimum
                        currentResults.Append(new ValidationStatus
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = recordToValidate.Id,
                            ComponentName = componentName,
                            ValidationResult = isMinumumVersion ? ValidationResultType.Pass : ValidationResultType.Fail,
                            ValidationText = string.Format("ValidationAFSDK".Translate(), "ValidationAFSDKReasonSpectralBandCalculation".Translate(), MinimumAFSDKNeeded, AFSDKVersion)
                        });
                              
                       
                        //Check AF Server and related items
                        if (isMinumumVersion)
                            currentResults.Append(GetCanConnectAFServerResult(recordToValidate, componentName));
                    }
                    else
                    {
                        // A disabled record still gets one NA status, so the caller sees it was
                        // considered rather than missing.
                        currentResults.Append(new ValidationStatus
                        {
                            Id = Guid.NewGuid(),
                            AssociatedRecordId = recordToValidate.Id,
                            ComponentName = componentName,
                            ValidationResult = ValidationResultType.NA,
                            ValidationText = "CollectionDisabled".Translate()
                        });
                    }

                    // Invoked only after all checks for the record finish, so a record never
                    // receives a partial set from this path.
                    setValidationFunc.Invoke(currentResults);
                }
                catch (Exception ex)
                {
                    // An exception from any check replaces that record's partial results with one
                    // Fail status carrying the message, and the loop moves on to the next record.
                    ex.Log("Failed to validate af destination record: " + recordToValidate.Id.ToString());
                    setValidationFunc.Invoke(new List<ValidationStatus>{new ValidationStatus
                    {
                        Id = Guid.NewGuid(),
                        AssociatedRecordId = recordToValidate.Id,
                        ComponentName = componentName,
                        ValidationResult = ValidationResultType.Fail,
                        ValidationText = "Validation Exception: " + ex.Message
                    }});
                }
            }
        }

        /// <summary>
        /// Builds the AF checks for one record. Each flag starts false and is only set when its
        /// object is reached, so a missing server or database still yields a full set of Fail
        /// statuses instead of stopping early.
        /// </summary>
        private IList<ValidationStatus> GetCanConnectAFServerResult(AdapterDeviceRecordView recordToValidate, string componentName)
        {
            IList<ValidationStatus> currentResults = new List<ValidationStatus>();
            var afServerName = recordToValidate["AFServerName"].ToString();
            var afDatabaseName = recordToValidate["AFDatabaseName"].ToString();

            //Get AFServer, AFDatabase
            var systems = new PISystems();
            // Refreshes the known PI systems list so that servers added since the last call can be
            // found by name.
            systems.Refresh(true);
            // A null result means the name was not found; every check nested below is then skipped
            // and its flag stays false.
            var afServer = systems[afServerName];
            var serverExists = false;
            var currentUser = string.Empty;
            var connectedUser = string.Empty;
            var hasCategoryPermission = false;
            var databaseExists = false;
            bool canConnect = false;

            if (afServer != null)
            {
                // Connect
                afServer.Connect();
                // Despite its name, this flag records whether the connection succeeded, and it
                // drives the "connected" status below.
                serverExists = afServer.ConnectionInfo.IsConnected;
                currentUser = afServer.CurrentUserName;
                connectedUser = afServer.CurrentUserIdentityString;

                // A null result means the database does not exist; the permission, service and PI
                // server checks then stay false and produce no PI server statuses.
                var database = afServer.Databases[afDatabaseName];
                databaseExists = database != null;

                if (database != null)
                {
                    hasCategoryPermission = GetDatabasePermissions(database);
                    // Despite the variable name, this holds whether any service element has a
                    // "Spectral Band Enabled" attribute; it is not a connection test.
                    canConnect = GetCanCmsConfigureSpectralBands(database);
                    var piServerList = GetPiServerList(database);
                    // Fails when no rack element names a PI server that could be resolved,
                    // including when the rack template itself is absent.
                    currentResults.Append(new ValidationStatus //Check for PI Servers
                    {
                        Id = Guid.NewGuid(),
                        AssociatedRecordId = recordToValidate.Id,
                        ComponentName = componentName,
                        ValidationResult = piServerList.Count > 0 ? ValidationResultType.Pass : ValidationResultType.Fail,
                        ValidationText = string.Format("ValidationAFDatabaseHasExistingPIServers".Translate(), database.Name, piServerList.Count)
                    });

                    //Check Each PI Server
                    foreach (var piServer in piServerList)
                    {
                        currentResults.Append(GetCanConnectPIServerResult(piServer, recordToValidate.Id, componentName));
                    }

                }

                // Only reports the version for information, as NA; it is reached only when the
                // server was found.
                currentResults.Append(new ValidationStatus
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = recordToValidate.Id,
                    ComponentName = componentName,
                    ValidationResult = ValidationResultType.NA,
                    ValidationText = string.Format("ValidationAFServerVersion".Translate(), afServerName, afServer.ServerVersion)
                });
            }

            // Validate
            currentResults.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = afServer != null ? ValidationResultType.Pass : ValidationResultType.Fail,
                ValidationText = string.Format("ValidationAFServerFound".Translate(), afServerName)
            });

            // Connected user text is empty when the server was not found, because the identity is
            // read only after connecting.
            currentResults.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = serverExists ? ValidationResultType.Pass : ValidationResultType.Fail,
                ValidationText = string.Format("ValidationAFServerConnected".Translate(), afServerName, connectedUser)
            });

            currentResults.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = databaseExists ? ValidationResultType.Pass : ValidationResultType.Fail,
                ValidationText = string.Format("ValidationAFDatabaseAlreadyCreated".Translate(), afDatabaseName)
            });

            currentResults.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = hasCategoryPermission ? ValidationResultType.Pass : ValidationResultType.Fail,
                ValidationText = string.Format("ValidationAFDatabasePermissionsValidated".Translate(), afDatabaseName)
            });

            // A missing spectral band attribute is reported as NA rather than Fail, so older
            // service elements do not fail validation.
            currentResults.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = recordToValidate.Id,
                ComponentName = componentName,
                ValidationResult = canConnect ? ValidationResultType.Pass : ValidationResultType.NA,
                ValidationText = string.Format("ValidationAFDatabaseCanCmsConfigureSpectralBands".Translate(), afDatabaseName)
            });

            return currentResults;
        }

        private IList<PIServer> GetPiServerList(AFDatabase db)
        {
            // The attribute name is mapped through the database's culture, so the lookup on rack
            // elements uses the localized attribute name.
            var mapped = (new PropertyMap(new CultureInfo(Services.AFHelper.GetDatabaseCulture(db), false))).GetMappedPath("PI Server Name");
            IList<PIServer> result = new List<PIServer>();

            // Only the first template carrying the rack category is searched; racks built from any
            // other template with that category are not examined.
            AFElementTemplate template = db.ElementTemplates.FirstOrDefault(x => x.Categories.Contains("Setpoint.Category.Element.Rack"));
            if (template != null)
            {
                var searchTokens = new List<AFSearchTokenBase>
                {
                    new AFSearchFilterToken(AFSearchFilter.Category, string.Empty, AFSearchOperator.Equal),
                    new AFSearchFilterToken(AFSearchFilter.SortOrder, AFSortOrder.Ascending.ToString(), AFSearchOperator.Equal),
                    new AFSearchFilterToken(AFSearchFilter.SortField, AFSortField.Name.ToString(), AFSearchOperator.Equal),
                    new AFSearchFilterToken(AFSearchFilter.ElementTemplate, template.Name, AFSearchOperator.Equal)
                };

                // Int32.MaxValue is passed as the result limit, so every matching rack element is
                // returned.
                var elements = AFHelper.AFElementSearch(Int32.MaxValue, db, "Find Rack Elements For Spectral Bands: " + template.Name, searchTokens);
                foreach (var element in elements)
                {
                    // Racks that lack the mapped attribute, or whose value is null, add nothing to
                    // the list.
                    var attribute = element.Attributes[mapped];
                    if (attribute != null)
                    {
                        AFValue afValue = attribute.GetValue();
                        if (afValue != null && afValue.Value != null)
                        {
                            var pi_server = PIServer.FindPIServer(afValue.Value.ToString());
                            // Servers are deduplicated by ID, so ten racks pointing at one server
                            // produce a single entry and a single set of PI checks.
                            if (pi_server != null && result.All(x => x.ID != pi_server.ID))
                                result.Add(pi_server);
                        }
                    }
                }
            }

            return result; 
        }

        /// <summary>
        /// Returns true as soon as one element of the first service-category template has the
        /// attribute. The loop keeps running, but the result cannot go back to false.
        /// </summary>
        private bool GetCanCmsConfigureSpectralBands(AFDatabase db)
        {
            bool result = false;
            AFElementTemplate template = db.ElementTemplates.FirstOrDefault(x => x.Categories.Contains("Setpoint.Category.Element.Service"));
            if (template != null)
            {
                var searchTokens = new List<AFSearchTokenBase>
                {
                    new AFSearchFilterToken(AFSearchFilter.Category, string.Empty, AFSearchOperator.Equal),
                    new AFSearchFilterToken(AFSearchFilter.SortOrder, AFSortOrder.Ascending.ToString(), AFSearchOperator.Equal),
                    new AFSearchFilterToken(AFSearchFilter.SortField, AFSortField.Name.ToString(), AFSearchOperator.Equal),
                    new AFSearchFilterToken(AFSearchFilter.ElementTemplate, template.Name, AFSearchOperator.Equal)
                };

                var elements = AFHelper.AFElementSearch(Int32.MaxValue, db, "Find Service Elements For Spectral Bands: " + template.Name, searchTokens);
                foreach (var element in elements)
                {
                    if (element.Attributes.Contains("Spectral Band Enabled"))
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The checks are chained: each result ANDs the previous one with its own item. Every item
        /// is logged on its own, but one missing right makes the final result false. For example,
        /// if Element has CanWrite but not CanWriteData, ElementTemplate through AnalysisTemplate
        /// all come out false even when their own log lines say true.
        /// </summary>
        private bool GetDatabasePermissions(AFDatabase db)
        {
            AFSecurity security = db.GetSecurity(AFSecurityItem.AttributeCategory);
            Normevex.Core.Log.AtInfo("Validation: Has Database Category permission on " + db.Name + ": " + security.CanWrite);
            bool hasCategoryPermission = security.CanWrite;

            security = db.GetSecurity(AFSecurityItem.Default);
            Normevex.Core.Log.AtInfo("Validation: Has Database Default permission on " + db.Name + ": " + security.CanWrite);
            bool defaultPermission = hasCategoryPermission && security.CanWrite;

            security = db.GetSecurity(AFSecurityItem.Element);
            // Element, ElementTemplate and EventFrame need both CanWrite and CanWriteData; the
            // other items need only CanWrite.
            Normevex.Core.Log.AtInfo("Validation: Has Database Element permission on " + db.Name + ": " + (security.CanWrite && security.CanWriteData));
            bool hasElementPermission = defaultPermission && (security.CanWrite && security.CanWriteData);

            security = db.GetSecurity(AFSecurityItem.ElementTemplate);
            Normevex.Core.Log.AtInfo("Validation: Has Database ElementTemplate permission on " + db.Name + ": " + (security.CanWrite && security.CanWriteData));
            bool hasElementTemplatePermission = hasElementPermission && (security.CanWrite && security.CanWriteData);

            security = db.GetSecurity(AFSecurityItem.EnumerationSet);
            Normevex.Core.Log.AtInfo("Validation: Has Database EnumerationSet permission on " + db.Name + ": " + security.CanWrite);
            bool hasEnumerationSetPermission = hasElementTemplatePermission && security.CanWrite;

            security = db.GetSecurity(AFSecurityItem.EventFrame);
            Normevex.Core.Log.AtInfo("Validation: Has Database EventFrame permission on " + db.Name + ": " + (security.CanWrite && security.CanWriteData));
            bool hasEventFramePermission = hasEnumerationSetPermission && (security.CanWrite && security.CanWriteData);

            security = db.GetSecurity(AFSecurityItem.ReferenceType);
            Normevex.Core.Log.AtInfo("Validation: Has Database ReferenceType permission on " + db.Name + ": " + security.CanWrite);
            bool hasReferenceTypePermission = hasEventFramePermission && security.CanWrite;

            security = db.GetSecurity(AFSecurityItem.AnalysisTemplate);
            Normevex.Core.Log.AtInfo("Validation: Has Database Analysis Template permission on " + db.Name + ": " + security.CanWrite);
            bool hasAnalysisTemplatePermission = hasReferenceTypePermission && security.CanWrite;

            return hasAnalysisTemplatePermission;
        }

        /// <summary>
        /// The componentId argument is the record Id, so every PI status is tied to the AF record
        /// that named this server.
        /// </summary>
        private IList<ValidationStatus> GetCanConnectPIServerResult(PIServer piServer, Guid componentId, string componentName)
        {
            IList<ValidationStatus> currentResults = new List<ValidationStatus>();

            var currentUser = string.Empty;
            var hasConnection = false;
            var canCreatePIPoints = false;
            var hasPIReadIdentities = false;
            var meetsFeatureSet = false;
            // Kept as the translated "Unknown" text when the server is null, so the status
            // messages still have a name to show.
            var piServerName = "Unknown".Translate();

            try
            {
                if (piServer != null)
                {
                    piServerName = piServer.Name;

                    // Disconnecting first makes Connect start a fresh session, so the connection
                    // flag and identity reflect this attempt and not a cached connection.
                    piServer.Disconnect();
                    piServer.Connect(true);
                    hasConnection = piServer.ConnectionInfo.IsConnected;
                    currentUser = piServer.CurrentUserIdentityString;

                    // The flags are set in order; if one step throws, the flags after it keep
                    // their false defaults and the version status is skipped.
                    canCreatePIPoints = GetCanCreatePoints(piServer);
                    hasPIReadIdentities = GetCanReadIdentities(piServer);
                    // Validate api version
                    meetsFeatureSet = piServer.Supports(PIServerFeature.PIPointTableProperties);
                    
                    // Informational NA status, emitted only when the whole try block completes.
                    currentResults.Append(new ValidationStatus
                    {
                        Id = Guid.NewGuid(),
                        AssociatedRecordId = componentId,
                        ComponentName = componentName,
                        ValidationResult = ValidationResultType.NA,
                        ValidationText = string.Format("ValidationPIServerVersion".Translate(), piServerName, piServer.ServerVersion)
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception is logged but not passed on; the statuses below are still produced
                // from whatever flags were set before it.
                ex.Log("Failed to validate CanConnectPiserverResult: " + piServerName);
            }

                // These statuses are always produced, even after an exception, so each PI server
                // reports the same set of checks every time.
                currentResults.Append(new ValidationStatus
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = componentId,
                    ComponentName = componentName,
                    ValidationResult = piServer != null ? ValidationResultType.Pass : ValidationResultType.Fail,
                    ValidationText = string.Format("ValidationPIServerFound".Translate(), piServerName)
                });

                currentResults.Append(new ValidationStatus
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = componentId,
                    ComponentName = componentName,
                    ValidationResult = hasConnection ? ValidationResultType.Pass : ValidationResultType.Fail,
                    ValidationText = string.Format("ValidationPIServerConnected".Translate(), piServerName, currentUser)
                });

                currentResults.Append(new ValidationStatus
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = componentId,
                    ComponentName = componentName,
                    ValidationResult = canCreatePIPoints ? ValidationResultType.Pass : ValidationResultType.Fail,
                    ValidationText = string.Format("ValidationPIServerPermissions".Translate(), piServerName)
                });

                currentResults.Append(new ValidationStatus
                {
                    Id = Guid.NewGuid(),
                    AssociatedRecordId = componentId,
                    ComponentName = componentName,
                    ValidationResult = hasPIReadIdentities ? ValidationResultType.Pass : ValidationResultType.Fail,
                    ValidationText = string.Format("ValidationPIServerReadIdentitiesPermissions".Translate(), piServerName)
                });


            currentResults.Append(new ValidationStatus
            {
                Id = Guid.NewGuid(),
                AssociatedRecordId = componentId,
                ComponentName = componentName,
                ValidationResult = meetsFeatureSet ? ValidationResultType.Pass : ValidationResultType.Fail,
                ValidationText = string.Format("ValidationPIServerMeetsMinimumFeatureSet".Translate(), piServerName, meetsFeatureSet)
            });

            return currentResults;
        }

        /// <summary>
        /// Reads the PIUSER table's security string and parses it into rights keyed by identity
        /// name. The result is true only if one of the current user's identities matches a key
        /// exactly (case-sensitive) and that entry is exactly Read or ReadWrite.
        /// </summary>
        private bool GetCanReadIdentities(PIServer piServer)
        {
           bool result = false;
            try
            {
                var piUserSecurity = piServer.DatabaseSecurities.FirstOrDefault(db => db.Name == "PIUSER");

                if (piUserSecurity != null)
                {
                    Log.AtInfo("Validation: PIUser Table: " + piUserSecurity.SecurityString);

                    var rights = PIDatabaseSecurity.GetSecurityRights(piUserSecurity.SecurityString);

                    // Identities and parsed rights are logged one by one so a failed check can be
                    // traced to the specific mapping that was missing.
                    piServer.CurrentUserIdentities.Each(id =>
                    {
                        Log.AtInfo("Validation: PiServer (" + piServer.Name + ") Identity: " + id.Name);
                    });

                    rights.Each(priv =>
                    {
                        Log.AtInfo("Validation: PiUser privilege: " + priv.Key + "::" + priv.Value);
                    });
                    
                    // Exact equality means an entry whose flags combine Read with other rights
                    // does not count as a match.
                    result = rights.Any(priv => piServer.CurrentUserIdentities.Any(id => id.Name == priv.Key) && (priv.Value == AFSecurityRights.Read || priv.Value == AFSecurityRights.ReadWrite));
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or parsing security is logged and reported as false,
                // not thrown.
                ex.Log("Failed to validate - CanReadIdentities: " + piServer.Name);
            }

            return result;
        }

        /// <summary>
        /// Works like GetCanReadIdentities but on the PIPOINT table, and it requires an entry that
        /// is exactly Write or ReadWrite for one of the current user's identities.
        /// </summary>
        private bool GetCanCreatePoints(PIServer piServer)
        {
            bool result = false;
            try
            {
                var piPointSecurity = piServer.DatabaseSecurities.FirstOrDefault(db => db.Name == "PIPOINT"); // Control the creation of PI points
                if (piPointSecurity != null)
                {
                    Log.AtInfo("Validation: PIPoint Table: "+ piPointSecurity.SecurityString);

                    var rights = PIDatabaseSecurity.GetSecurityRights(piPointSecurity.SecurityString);

                    piServer.CurrentUserIdentities.Each(id => {
                        Log.AtInfo("Validation: PiServer (" + piServer.Name +") Identity: " + id.Name);
                        });

                    rights.Each(priv =>
                    {
                        Log.AtInfo("Validation: PIPoint privilege: " + priv.Key + "::" + priv.Value);
                    });

                    // If the table is absent, the result stays false, so the permissions status
                    // for this server fails.
                    result = rights.Any(priv => piServer.CurrentUserIdentities.Any(id => id.Name == priv.Key) && (priv.Value == AFSecurityRights.Write || priv.Value == AFSecurityRights.ReadWrite));
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate - CanCreatePoints: " + piServer.Name);
            }

            return result;
        }
    }
}
