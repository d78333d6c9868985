/*
 * Static helpers that sit between the service and the PI Data Archive and AF database. PI writes
 * go through a batching loop, and each batch runs on a background task with a 60-second wait so
 * that a stalled server call turns into a thrown SetpointPiException. CheckAndWritePiValues first
 * reads the recorded values over the incoming time span and sends only those not matched within
 * the 2 ms and 0.00001 tolerances. The AF side finds or creates elements and checks their
 * templates, builds and updates event frames and a five-column state table, and resolves
 * enumeration values by translated set name. SDK-dependent searches branch between the 2018 R2
 * search API and the older Find calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using OSIsoft.AF.Search;
using Setpoint.Core.Domain;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using AFElementType = OSIsoft.AF.Asset.AFElementType;

namespace Normevex.CoreDisplay.Services
{
    public static class AFHelper
    {
        /// <summary>
        /// Window in milliseconds used by IsTimeWithinTolerance, AddTimeTolerance and
        /// SubtractTimeTolerance: 2 ms is 20000 ticks.
        /// </summary>
        public const int TimestampToleranceInMilliseconds = 2;
        /// <summary>
        /// Default cap for GetEventsFrames, and the limit GetEventsForJob passes explicitly.
        /// </summary>
        const int MaxNumberOfEventFramesToQuery = 5000;
        /// <summary>
        /// How long WritePiValuesInner waits for UpdateValues before it gives up on the call.
        /// </summary>
        const int MaxPiWriteTimeoutInMilliseconds = 60 * 1000;
        /// <summary>
        /// How long GetSnapshotValue waits for CurrentValue before it gives up on the call.
        /// </summary>
        const int MaxPiReadTimeoutInMilliseconds = 60 * 1000;
        /// <summary>
        /// Resource key. It is translated and used as a format string that receives the element
        /// name, its current template name and the expected template name, in that order.
        /// </summary>
        const string RackErrorStatus_SetpointTemplateMismatch = "RackErrorStatus_SetpointTemplateMismatch";

        public static bool IsBad(AFValue value)
        {
            // The inverse of the SDK's IsGood flag.
            return !value.IsGood;
        }

        /// <summary>
        /// Returns null when the point is null, when the list is empty, or when every value already
        /// exists on the server. Otherwise it returns the errors from the last batch that
        /// WritePiValues wrote.
        /// </summary>
        public static AFErrors<AFValue> CheckAndWritePiValues(PIPoint piPoint, IList<AFValue> afValues, int maxPiValues)
        {
            AFErrors<AFValue> piAfErrors = null;

            if (piPoint != null && afValues.Count > 0)
            {
                // The read window spans from the earliest to the latest incoming timestamp, so the
                // input does not need to be sorted.
                var firstTime = afValues.Min(v => v.Timestamp);
                var lastTime = afValues.Max(v => v.Timestamp);
                var timeRange = new AFTimeRange(firstTime, lastTime);

                // Inside boundary: only values recorded within the range are returned, and the
                // result is capped at maxPiValues, so matches beyond the cap are not seen and
                // those values are sent again.
                var existingValues = piPoint.RecordedValues(timeRange, AFBoundaryType.Inside, string.Empty, false, maxPiValues);
                // An incoming value counts as present only if some recorded value matches it on
                // both time (less than 2 ms apart) and value (within 0.00001 after conversion to
                // single). For example, a recorded 5.0 at 12:00:00.0005 matches an incoming
                // 5.000001 at 12:00:00.000. Every incoming value is compared against every
                // recorded value.
                var missingValues = afValues
                    .Where(afv => !existingValues.Any(exv =>
                        IsTimeWithinTolerance(exv.Timestamp, afv.Timestamp) &&
                        IsValueWithinTolerance(exv.ValueAsSingle(), afv.ValueAsSingle())))
                    .ToList();

                if (missingValues.Any())
                {
                    // AFUpdateOption.Insert is passed straight through, so the missing values go
                    // through the same batched, timeout-guarded path as WritePiValues.
                    piAfErrors = WritePiValues(missingValues, piPoint.Server, AFUpdateOption.Insert, maxPiValues);
                }
            }

            return piAfErrors;
        }

        /// <summary>
        ///     batching method to replace PI values
        /// </summary>
        /// <param name="piPoint"></param>
        /// <param name="afValues"></param>
        /// <param name="maxPiValues"></param>
        /// <returns></returns>
        public static AFErrors<AFValue> WriteOrReplacePiValues(PIPoint piPoint, IList<AFValue> afValues, int maxPiValues)
        {
            // A null point or an empty list writes nothing and returns null without touching the
            // server.
            if (piPoint == null || afValues.Count <= 0)
            {
                return null;
            }

            // A non-positive maxPiValues falls back to one value per batch rather than dividing by
            // zero.
            var batchSize = maxPiValues > 0 ? maxPiValues : 1;
            var valueCount = afValues.Count;
            // Ceiling division gives exactly enough batches: 10 values with a batch size of 4
            // gives (10+3)/4 = 3 batches of 4, 4 and 2.
            var batchCount = (valueCount + batchSize - 1) / batchSize;

            // loop over each batch or the remaining amount to save
            AFErrors<AFValue> piAfErrors = null;
            for (int i = 0; i < batchCount; i++)
            {
                // Get next batchSize elements or all remaining items
                var offset = i * batchSize;
                // The last batch takes only what is left. In the 10/4 case the offsets are 0, 4
                // and 8, and the third batch copies 10-8 = 2 values.
                var toCopy = valueCount - offset > batchSize ? batchSize : valueCount - offset;
                var toSave = afValues.ToList().GetRange(offset, toCopy);

                // Each batch replaces the values over its own span from earliest to latest
                // timestamp, so existing server values inside that span are replaced by the batch
                // contents.
                var firstTime = toSave.Min(v => v.Timestamp);
                var lastTime = toSave.Max(v => v.Timestamp);
                var timeRange = new AFTimeRange(firstTime, lastTime);

                piAfErrors = piPoint.ReplaceValues(timeRange, toSave);
                // The first failing batch logs its server, system and first per-value errors and
                // then throws. Earlier batches remain written, and later batches are never
                // attempted.
                if (piAfErrors != null && piAfErrors.HasErrors)
                {
                    foreach (var item in piAfErrors.PIServerErrors)
                    {
                        Log.AtError($"Server: {item.Key.Name} Exception: {item.Value.Message}");
                    }

                    foreach (var item in piAfErrors.PISystemErrors)
                    {
                        Log.AtError($"System: {item.Key.Name} Exception: {item.Value.Message}");
                    }

                    if (piAfErrors.Errors.Count > 0)
                    {
                        Log.AtError($"Failed to write/replace {piAfErrors.Errors.Count} values to Pi.");
                        var error = piAfErrors.Errors.First();
                        Log.AtError(error.Key.PrettyPrint());
                        Log.AtError(error.Value.PrettyPrint());
                    }

                    // Because any error throws, a returned object comes from the final batch and
                    // carries no errors.
                    throw new SetpointPiConnectionException(piPoint.Server, "Failed to write/replace PI values");
                }
            }

            // Returns null only if the loop did not run.
            return piAfErrors;
        }

        /// <summary>
        /// Unlike WriteOrReplacePiValues, this takes a server rather than a point, so one call can
        /// hold values for several points. The update option decides between insert and replace
        /// semantics on the server.
        /// </summary>
        public static AFErrors<AFValue> WritePiValues(IList<AFValue> afValues, PIServer piServer, AFUpdateOption insertOption, int maxPiValues)
        {
            // A non-positive maxPiValues again means batches of a single value.
            var batchSize = maxPiValues > 0 ? maxPiValues : 1;
            var valueCount = afValues.Count;
            // Batch count is the floor quotient plus one. For 10 values with a batch size of 4
            // that is 3 batches of 4, 4 and 2.
            var batchCount = (valueCount / batchSize) + 1;

            // loop over each batch or the remaining amount to save
            AFErrors<AFValue> piAfErrors = null;
            for (int i = 0; i < batchCount; i++)
            {
                // Get next batchSize elements or all remaining items
                var offset = i * batchSize;
                // The final batch copies only the remainder after the earlier full batches.
                var toCopy = valueCount - offset > batchSize ? batchSize : valueCount - offset;
                var toSave = afValues.ToList().GetRange(offset, toCopy);

                // Each batch is written through the timeout-guarded inner call, which throws on
                // its own for exceptions and timeouts. The check below handles errors the server
                // reports per value.
                piAfErrors = WritePiValuesInner(toSave, piServer, insertOption);
                if (piAfErrors != null && piAfErrors.HasErrors)
                {
                    foreach (var item in piAfErrors.PIServerErrors)
                    {
                        Log.AtError($"Server: {item.Key.Name} Exception: {item.Value.Message}");
                    }

                    foreach (var item in piAfErrors.PISystemErrors)
                    {
                        Log.AtError($"System: {item.Key.Name} Exception: {item.Value.Message}");
                    }

                    if (piAfErrors.Errors.Count > 0)
                    {
                        Log.AtError($"Failed to write {piAfErrors.Errors.Count} values to Pi.");
                        // Only the first per-value error is detailed. FirstOrDefault on the error
                        // dictionary yields a default pair with null key and value when it is
                        // empty, which the null check below skips.
                        var piValueToErrorMap = piAfErrors.Errors.FirstOrDefault();
                        var piError = piValueToErrorMap.Value;
                        var piValue = piValueToErrorMap.Key;
                        if (piError != null && piValue != null)
                        {
                            Log.AtError($"First error Key: {piValue.PIPoint?.Name ?? "NO PI POINT"} Exception: {piError.Message}");
                        }
                    }

                    // A reported error stops the loop, so later batches are never written. Batches
                    // already sent stay on the server.
                    throw new SetpointPiConnectionException(piServer, "Failed to write PI values");
                }
            }

            // On success this returns the error object of the last batch written.
            return piAfErrors;
        }

        /// <summary>
        /// The caller sees either the server's error collection, or a SetpointPiException for a
        /// thrown call or a timeout.
        /// </summary>
        static AFErrors<AFValue> WritePiValuesInner(IList<AFValue> values, PIServer piServer, AFUpdateOption insertOption)
        {
            //
            // Protect against PI hanging during UpdateValues()
            //
            AFErrors<AFValue> piAfErrors = null;
            // The lambda cannot throw usefully across the task boundary, so failures are stored
            // here and rethrown on the calling thread after Wait returns.
            Exception piWriteException = null;
            Func<bool> piWriteTask = () =>
            {
                try
                {
                    piAfErrors = piServer.UpdateValues(values, insertOption);
                    return true;
                }
                catch (Exception exc)
                {
                    // Can not throw exception from within task.
                    piWriteException = new SetpointPiException(piServer, exc.Message);
                    return false;
                }
            };

            // Wait returns false when 60 seconds pass before the task completes. The task itself
            // is not cancelled and may keep running after this method has thrown.
            bool wasWriteSuccessful = Task.Factory
                .StartNew(piWriteTask)
                .Wait(MaxPiWriteTimeoutInMilliseconds);

            if (!wasWriteSuccessful || piWriteException != null)
            {
                // A captured server exception takes precedence over the timeout message, so the
                // caller sees the real cause when both conditions apply.
                if (piWriteException != null)
                {
                    throw piWriteException;
                }

                throw new SetpointPiException(piServer, $"Failed to write values to Pi in allotted time.  Restarting service...");
            }

            return piAfErrors;
        }

        /// <summary>
        /// Reads the current snapshot of one point using the same background-task-and-wait pattern
        /// as WritePiValuesInner. A null point returns null without contacting the server.
        /// </summary>
        public static AFValue GetSnapshotValue(PIPoint piPoint)
        {
            AFValue snapshotValue = null;

            if (piPoint != null)
            {
                //
                // Protect against PI hanging during CurrentValue()
                //
                Exception piGetException = null;

                Func<bool> piGetTask = () =>
                {
                    try
                    {
                        snapshotValue = piPoint.CurrentValue();
                        return true;
                    }
                    catch (Exception exc)
                    {
                        // The original exception message is wrapped with the point's server so
                        // that the caller can tell which server failed.
                        piGetException = new SetpointPiException(piPoint.Server, exc.Message);
                        return false;
                    }
                };

                // If the read does not finish within 60 seconds, this method throws, and the
                // background read is left to finish or fail on its own.
                bool wasGetSuccessful = Task.Factory
                    .StartNew(piGetTask)
                    .Wait(MaxPiReadTimeoutInMilliseconds);

                if (!wasGetSuccessful || piGetException != null)
                {
                    if (piGetException != null)
                    {
                        throw piGetException;
                    }

                    throw new SetpointPiException(piPoint.Server,
                        "Failed to get snapshot value from Pi in allotted time.  Restarting service...");
                }
            }

            return snapshotValue;
        }

        /// <summary>
        /// True only when all three rights are present: Database Write, EventFrame WriteData and
        /// ElementTemplate WriteData. HasFlag demands every bit of the required right.
        /// </summary>
        public static bool CanCreateEventFrames(AFDatabase afDatabase, bool showLog)
        {
            var securityFlagsNeeded = new List<Tuple<AFSecurityItem, AFSecurityRights>>
            {
                Tuple.Create(AFSecurityItem.Database, AFSecurityRights.Write),
                Tuple.Create(AFSecurityItem.EventFrame, AFSecurityRights.WriteData),
                Tuple.Create(AFSecurityItem.ElementTemplate, AFSecurityRights.WriteData),
            };

            // Counts the rights that were satisfied. A null database leaves this at 0, so the
            // method returns false without logging.
            var securityFlagsFound = 0;

            foreach (var securityFlag in securityFlagsNeeded)
            {
                if (afDatabase != null)
                {
                    var security = afDatabase.GetSecurity(securityFlag.Item1);
                    // A missing security object is treated the same as a missing right. Logging
                    // happens only when showLog is set, at debug level, once per missing right.
                    if (security == null || !security.SecurityRights.HasFlag(securityFlag.Item2))
                    {
                        if (showLog)
                        {
                            ServiceAdapterLogger.ServiceLog("AFHelper", "CheckEventFrameCreationAccess", LogAt.Debug,
                                $"Does not have {Enum.GetName(typeof(AFSecurityItem), securityFlag.Item1)} {Enum.GetName(typeof(AFSecurityRights), securityFlag.Item2)} privileges");
                        }
                    }
                    else
                    {
                        securityFlagsFound++;
                    }
                }
            }

            // Comparing the count against the number of required rights is what makes the check
            // all-or-nothing: 2 of 3 returns false.
            return securityFlagsFound == securityFlagsNeeded.Count;
        }

        /// <summary>
        /// Same all-or-nothing pattern as CanCreateEventFrames, but it reads the Database WriteData
        /// right through the element's own security, with a single required right.
        /// </summary>
        public static bool CanSetElementValue(AFElement element, bool showLog)
        {
            var securityFlagsNeeded = new List<Tuple<AFSecurityItem, AFSecurityRights>>
            {
                Tuple.Create(AFSecurityItem.Database, AFSecurityRights.WriteData),
            };

            var securityFlagsFound = 0;

            foreach (var securityFlag in securityFlagsNeeded)
            {
                // The element is dereferenced without a null check, so callers must pass an
                // existing element.
                var security = element.GetSecurity(securityFlag.Item1);
                if (security == null || !security.SecurityRights.HasFlag(securityFlag.Item2))
                {
                    if (showLog)
                    {
                        ServiceAdapterLogger.ServiceLog("AFHelper", "CanSetElementValue", LogAt.Debug,
                            $"Does not have {Enum.GetName(typeof(AFSecurityItem), securityFlag.Item1)} {Enum.GetName(typeof(AFSecurityRights), securityFlag.Item2)} privileges");
                    }
                }
                else
                {
                    securityFlagsFound++;
                }
            }

            return securityFlagsFound == securityFlagsNeeded.Count;
        }

        /// <summary>
        ///     get the database version number from extended properties.
        /// </summary>
        /// <param name="afDatabase"></param>
        /// <returns>Returns 0 if the extended property do not exist otherwise returns the version number</returns>
        public static int GetDatabaseVersion(AFDatabase afDatabase)
        {
            // Stays 0 when the database is null or none of the candidate property names is
            // present. The 0 is also logged as a warning.
            var dbVersion = 0;

            if (afDatabase != null)
            {
                // Candidate names are tried in the order SetpointPiAFManager lists them, and the
                // first one found wins.
                foreach (var key in SetpointPiAFManager.DatabaseVersionPropertyNames)
                {
                    if (afDatabase.ExtendedProperties.TryGetValue(key, out var version))
                    {
                        // The property value is unboxed directly to int, so it must have been
                        // stored as an integer.
                        dbVersion = (int)version;
                        Log.AtInfo($"The extended attribute Setpoint.Version in AF database {afDatabase.Name} is {dbVersion}.");
                        return dbVersion;
                    }
                }
            }

            Log.AtWarning("The extended attribute Setpoint.Version is missing or unreadable in AF database " + afDatabase?.Name + ".");
            return dbVersion;
        }

        /// <summary>
        /// returns the database culture or string empty if not exist
        /// </summary>
        /// <param name="afDatabase"></param>
        /// <returns></returns>
        public static string GetDatabaseCulture(AFDatabase afDatabase)
        {
            // Empty string means no culture property was found or the database is null.
            var culture = string.Empty;
            if (afDatabase != null)
            {
                // The first candidate property name present in the database supplies the culture,
                // and later names are ignored.
                foreach (var key in SetpointPiAFManager.DatabaseCulturePropertyNames)
                {
                    if (afDatabase.ExtendedProperties.TryGetValue(key, out var value))
                    {
                        // The stored value is cast directly to string.
                        culture = (string)value;
                        break;
                    }
                }
            }

            return culture;
        }

        /// <summary>
        /// Finds or creates a named element at top level (null parent) or under a parent, then
        /// verifies its template. alreadyExists starts as true and becomes false only when a new
        /// element is added. The new element is not checked in here.
        /// </summary>
        public static AFElement CreateAFElement(AFDatabase afDatabase, AFElement parent, string name, string description
            , AFElementTemplate template, out bool alreadyExists)
        {
            alreadyExists = true;
            // An empty or null name returns null with alreadyExists left true, and nothing is
            // created.
            if (string.IsNullOrEmpty(name)) return null;
            AFElement afe;

            try
            {
                if (null == parent)
                {
                    afe = CreateTopLevelElement(afDatabase, name, description, template, out alreadyExists);
                }
                else
                {
                    afe = GetAFElement(afDatabase, parent, name);
                    // A deleted element with the same name counts as missing, so a fresh child is
                    // added under the same name.
                    if (null == afe || afe.IsDeleted)
                    {
                        alreadyExists = false;
                        afe = parent.Elements.Add(name, template);
                        afe.Description = description;
                    }
                    // AREA and PIT will update with the Display template, set
                    // the correct template for Pit/Themo/Area display if needed.
                    else if (NeedTemplateUpdate(afDatabase, afe, template))
                    {
                        afe.Template = template;
                    }
                }

                // Checked for both new and existing elements. An existing element whose template
                // is neither the expected one nor derived from it fails here, even after
                // NeedTemplateUpdate has had its chance.
                if (!TemplateIsCompatible(afDatabase, afe.Template, template))
                {
                    var message = string.Format(RackErrorStatus_SetpointTemplateMismatch.Translate(), afe.Name, afe.Template.Name, template.Name);
                    ServiceAdapterLogger.ServiceLog("AFHierarchyBuilder", "Check Template", LogAt.Warning, message);
                    // This plain exception is caught by the handler below and re-raised as
                    // InvalidRackConfigurationException, so callers see only that type.
                    throw new Exception(message);
                }
            }
            catch (Exception exception)
            {
                // Any failure inside the try, including Add or the template assignment, is wrapped
                // with the PI System and database names. The original exception is logged but not
                // set as the inner exception.
                var exc = new InvalidRackConfigurationException(afDatabase.PISystem.Name, afDatabase.Name, exception.Message);
                exception.Log($"Failed to create AFElement: {name} for template: {template?.Name ?? "null"}");
                throw exc;
            }

            return afe;
        }

        /// <summary>
        /// True when <paramref name="template"> is <paramref name="expectedTemplate">
        /// or when <paramref name="template"> is a child of <paramref name="expectedTemplate">.
        /// False when <paramref name="template"> is null.
        /// </summary>
        public static bool TemplateIsCompatible(AFDatabase afDatabase,
            AFElementTemplate template, AFElementTemplate expectedTemplate)
        {
            // A null expected template, or the display template, accepts any template, including
            // none at all. Only then does a null template yield true.
            if (expectedTemplate == null || expectedTemplate == GetDisplayTemplate(afDatabase)) return true;
            // Walks up the inheritance chain. With template C based on B, B based on A, and A
            // expected: C≠A, then B≠A, then A==A, so the result is true. Reaching the root's null
            // base returns false.
            while (true)
            {
                if (template == null) return false;
                if (template == expectedTemplate) return true;
                template = template.BaseTemplate;
            }
        }

        /// <summary>
        /// Top-level counterpart of the parent branch in CreateAFElement. It looks up and adds in
        /// the database's root Elements collection and applies the same deleted-counts-as-missing
        /// and template-upgrade rules.
        /// </summary>
        private static AFElement CreateTopLevelElement(AFDatabase afDatabase, string name, string description,
            AFElementTemplate template, out bool alreadyExists)
        {
            alreadyExists = true;
            var afe = GetAFElement(afDatabase, null, name);
            if (null == afe || afe.IsDeleted)
            {
                alreadyExists = false;
                afe = afDatabase.Elements.Add(name, template);
                afe.Description = description;
            }
            // AREA and PIT will update with the Display template, set the correct template
            // for Pit/Themo/Area display if needed.
            else if (NeedTemplateUpdate(afDatabase, afe, template))
            {
                afe.Template = template;
            }

            return afe;
        }

        private static bool NeedTemplateUpdate(AFDatabase afDatabase, AFElement element, AFElementTemplate template)
        {
            // True only when a replacement template is supplied and the element has no template or
            // still has the display template. Any other existing template is left untouched, so
            // TemplateIsCompatible then decides.
            return (element.Template == null || element.Template == GetDisplayTemplate(afDatabase)) && template != null;
        }

        /// <summary>
        /// Returns an existing table with this name unchanged, without checking its columns.
        /// Otherwise it builds the five-column state table and adds it to the database without
        /// checking it in.
        /// </summary>
        public static AFTable CreateAfTable(AFDatabase afDatabase, string name)
        {
            var afTable = GetAFTable(afDatabase, name);
            if (afTable != null)
            {
                return afTable;
            }

            var dataTable = new DataTable();
            dataTable.Columns.Add("Rack Name", typeof(string));
            dataTable.Columns.Add("Machine Id", typeof(string));
            dataTable.Columns.Add("State Name", typeof(string));
            // State Value is the only integer column. GetExistState compares it through ToString
            // against the state number.
            dataTable.Columns.Add("State Value", typeof(int));
            dataTable.Columns.Add("State Color", typeof(string));
            afTable = new AFTable(name) {Table = dataTable};
            afDatabase.Tables.Add(afTable);
            return afTable;
        }

        /// <summary>
        /// Each tuple is a column name and a string value. A name that does not match a column
        /// makes the DataRow indexer throw before the row is added.
        /// </summary>
        public static void AddAfTableRow(AFTable afTable, List<Tuple<string, string>> rowContent)
        {
            var newRow = afTable.Table.NewRow();
            foreach (var item in rowContent)
            {
                newRow[item.Item1] = item.Item2;
            }

            afTable.Table.Rows.Add(newRow);
        }

        /// <summary>
        /// Writes only the cells whose current text differs. For example, State Color holding "Red"
        /// and updated to "Green" is written and the method returns true, while identical cells
        /// leave the row and the result unchanged.
        /// </summary>
        public static bool UpdateAfTableRow(DataRow existRow, List<Tuple<string, string>> rowContent)
        {
            var needUpdate = false;
            foreach (var item in rowContent)
            {
                if (existRow[item.Item1].ToString() != item.Item2)
                {
                    existRow[item.Item1] = item.Item2;
                    needUpdate = true;
                }
            }

            return needUpdate;
        }

        /// <summary>
        /// Linear scan that returns the first row matching all three keys: rack name, machine id
        /// and state number. It returns null when none match.
        /// </summary>
        public static DataRow GetExistState(AFTable afTable, string rack, MachineState state)
        {
            foreach (DataRow row in afTable.Table.Rows)
            {
                // object.Equals against the stored string is an exact, case-sensitive comparison.
                // A DBNull cell never matches.
                if (row["Rack Name"].Equals(rack))
                {
                    // Machine id and state number are compared as text, so they must have been
                    // written with the same ToString formatting.
                    if (row["Machine Id"].ToString() == state.MachineId.ToString())
                    {
                        if (row["State Value"].ToString() == state.Number.ToString())
                        {
                            return row;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up an element by name among the database's root elements when parent is null,
        /// otherwise among the parent's direct children. It returns null when the name is absent.
        /// </summary>
        public static AFElement GetAFElement(AFDatabase afDatabase, AFElement parent, string childName)
        {
            if (null == parent)
            {
                if (!afDatabase.Elements.Contains(childName))
                {
                    return null;
                }

                return afDatabase.Elements[childName];
            }

            if (!parent.Elements.Contains(childName))
            {
                return null;
            }

            return parent.Elements[childName];
        }

        /// <summary>
        /// Name lookup in the database's Tables collection, returning null when absent.
        /// </summary>
        public static AFTable GetAFTable(AFDatabase afDatabase, string name)
        {
            if (!afDatabase.Tables.Contains(name))
            {
                return null;
            }

            return afDatabase.Tables[name];
        }

        /// <summary>
        /// A null database is a no-op. Otherwise the list is checked in when it has items or the
        /// database reports pending checkouts.
        /// </summary>
        public static void CheckInChanges(AFDatabase afDatabase, IList<IAFTransactable> itemList)
        {
            if (afDatabase != null)
            {
                try
                {
                    // When the database has checkouts, the list is passed even if it is empty.
                    if (afDatabase.HasItemsCheckedOut || itemList.Count > 0)
                    {
                        afDatabase.PISystem.CheckIn(itemList);
                    }
                }
                catch (Exception exception)
                {
                    exception.Log("Failed to check in modifications to AF hierarchy: " + afDatabase.Name);
                    afDatabase.Refresh(true); // Refresh to clean out bad checkout flags, if exceptions occurred
                    // The original exception is rethrown after logging and refreshing, so callers
                    // still see the failure.
                    throw;
                }
            }
        }


        /// <summary>
        /// Builds a zero-length event frame from a CMS record and returns null on any failure or
        /// when no template matches. The frame is created in memory and not checked in here, apart
        /// from the immediate check-in that follows a new category.
        /// </summary>
        public static AFEventFrame CreateEventDataEventFrameCms(AFDatabase afDatabase, PropertyMap propertyMap, int dbVersion, CmsEventRecordView eventInfo, AFElement referencedElement)
        {
            AFEventFrame afEventFrame = null;
            try
            {
                var categoryEvent = "SetpointTemplateName_Category_ElementEvent".Translate();
                var keyedCategoryEvent = "Setpoint.Category.Element.Event";
                // The default category is either the translated or the keyed event category name,
                // whichever the database holds.
                var eventCategory = afDatabase.ElementCategories.FirstOrDefault(c => c.Name == categoryEvent || c.Name == keyedCategoryEvent);
                // The first record category that already exists in the database overrides the
                // default and drives the template choice below.
                foreach (var cat in eventInfo.Categories)
                {
                    var category = afDatabase.ElementCategories.FirstOrDefault(c => c.Name == cat.Template);
                    if (category != null)
                    {
                        eventCategory = category;
                        break;
                    }
                }

                // The template is the first element template carrying the chosen category. If none
                // carries it, the method returns null without creating a frame.
                var afTemplate = afDatabase.ElementTemplates.FirstOrDefault(t => t.Categories.Contains(eventCategory));
                if (afTemplate != null)
                {
                    string name = eventInfo.Event.Name;
                    afEventFrame = new AFEventFrame(afDatabase, name, afTemplate);

                    foreach (var cat in eventInfo.Categories)
                    {
                        var afCategory = afDatabase.ElementCategories.FirstOrDefault(c => c.Name == cat.Template);
                        // Categories missing from the database are added, and the database is
                        // checked in straight away.
                        if (afCategory == null)
                        {
                            afCategory = afDatabase.ElementCategories.Add(cat.Template);
                            afDatabase.CheckIn();
                        }
                        // Compared by name so that a category named twice in the record is
                        // attached once.
                        if (afEventFrame.Categories.All(c => c.Name != afCategory.Name))
                        {
                            afEventFrame.Categories.Add(afCategory);
                        }
                    }
                    // Start and end are both the cursor time, so the frame marks an instant rather
                    // than a span.
                    afEventFrame.SetStartTime(eventInfo.Event.CursorTime);
                    afEventFrame.SetEndTime(eventInfo.Event.CursorTime);
                    afEventFrame.Description = eventInfo.Event.Description;
                    afEventFrame.PrimaryReferencedElement = referencedElement;

                    const int dbVersionForCMS = 18;
                    // Attributes are written only for database version 18 and above. Older
                    // databases get a frame with name, times, categories, description and
                    // reference but no attributes.
                    if (dbVersionForCMS <= dbVersion)
                    {
                        foreach (var att in eventInfo.Attributes)
                        {
                            var val = att.GetValue();
                            var attPath = propertyMap.GetMappedPath(att.Key);
                            // The three enumeration keys are converted only when the frame already
                            // has the mapped attribute. If EventType's attribute is missing, the
                            // chain falls through to the last branch, which adds the attribute and
                            // stores the raw value.
                            if (att.Key == "EventType" && afEventFrame.Attributes.Contains(attPath))
                            {
                                val = GetAFEventType(afDatabase, (EventType)att.IntValue, propertyMap.CultureInfo);
                            }
                            else if (att.Key == "EventSeverity" && afEventFrame.Attributes.Contains(attPath))
                            {
                                val = GetAFEventSeverity(afDatabase, (EventSeverity)att.IntValue, propertyMap.CultureInfo);
                            }
                            else if (att.Key == "EventDirection" && afEventFrame.Attributes.Contains(attPath))
                            {
                                val = GetAFEventDirection(afDatabase, (Direction)att.IntValue, propertyMap.CultureInfo);
                            }
                            else if (!afEventFrame.Attributes.Contains(attPath))
                            {
                                // Any other key whose attribute is missing from the template gets
                                // a new attribute at the mapped path before the value is set.
                                afEventFrame.Attributes.Add(attPath);
                            }

                            afEventFrame.Attributes[attPath].SetValue(new AFValue { Value = val });
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                exception.Log("Failed to CreateEventDataEventFrameCMS");
                // Any exception discards the partly built frame and returns null, but a category
                // added and checked in earlier remains in the database.
                afEventFrame = null;
            }

            return afEventFrame;
        }

        /// <summary>
        /// Overwrites name, description and both times with the cursor time, keeping the frame
        /// zero-length. Only the color attribute is updated, and only when the record carries one.
        /// </summary>
        public static void UpdateEventDataEventFrame(IAFProvider provider, CmsEventRecordView eventData, AFEventFrame eventFrame)
        {
            eventFrame.Name = eventData.Event.Name;
            eventFrame.Description = eventData.Event.Description;
            eventFrame.SetStartTime(eventData.Event.CursorTime);
            eventFrame.SetEndTime(eventData.Event.CursorTime);
            var eventColorValue = string.Empty;
            var attColor = eventData.Attributes.FirstOrDefault(att => att.Key == "EventColor");
            if (attColor != null)
            {
                eventColorValue = attColor.StringValue;
                // The color is written to the attribute at the provider's mapped path, which must
                // exist on the frame.
                var attPath = provider.GetPropertyMap().GetMappedPath("EventColor");
                eventFrame.Attributes[attPath].SetValue(new AFValue { Value = eventColorValue });
            }
        }

        public static void UpdateReferenceDataEventFrame(IAFProvider provider, ReferenceData referenceData, AFEventFrame eventFrame)
        {
            // Every attribute path is resolved once through the provider's property map before any
            // writes.
            var propMap = provider.GetPropertyMap();
            var timestampAttPath = propMap.GetMappedPath("Timestamp");
            var startAttPath = propMap.GetMappedPath("Time Range Start");
            var endAttPath = propMap.GetMappedPath("Time Range End");
            var flagsAttPath = propMap.GetMappedPath("Flags");
            var annotationAttPath = propMap.GetMappedPath("Annotation");
            var isManualAttPath = propMap.GetMappedPath("Is Manual");
            var manualValueAttPath = propMap.GetMappedPath("Manual Value");
            // An empty reference name keeps the frame's current name.
            if (referenceData.Name.IsNotNullOrEmpty())
            {
                eventFrame.Name = referenceData.Name;
            }
            eventFrame.SetStartTime(referenceData.TimeRangeStart);
            eventFrame.SetEndTime(referenceData.TimeRangeEnd);
            eventFrame.Attributes[timestampAttPath].SetValue(new AFValue { Value = referenceData.DynamicTimestamp });
            eventFrame.Attributes[startAttPath].SetValue(new AFValue { Value = referenceData.TimeRangeStart });
            eventFrame.Attributes[endAttPath].SetValue(new AFValue { Value = referenceData.TimeRangeEnd });
            eventFrame.Attributes[flagsAttPath].SetValue(new AFValue { Value = referenceData.Flags });
            // The primary reference is re-resolved from the asset id on every update.
            eventFrame.PrimaryReferencedElement = provider.GetAFElement(referenceData.AssetId);

            // Work around until java and desktop have ability to show Primary Reference.  So we can see associated outliers
            if (provider.GetVersion() >= 16 && eventFrame.Attributes.Contains(annotationAttPath))
            {
                eventFrame.Attributes[annotationAttPath].SetValue(new AFValue { Value = referenceData.Annotation });

                var dataReferenceTemplate = (AFElementTemplate)provider.GetATemplate(NormevexAFElementType.EventFrameTemplateManualReference);
                // The manual fields exist only on frames built from the manual-reference template,
                // and reference-template frames skip them.
                if (dataReferenceTemplate != null && eventFrame.Template == dataReferenceTemplate)
                {
                    var uom = provider.GetUOMFromUnitId(referenceData.UnitId);
                    eventFrame.Attributes[isManualAttPath].SetValue(new AFValue { Value = referenceData.IsManual });
                    // The manual value carries the unit of measure resolved from the reference
                    // data's unit id.
                    eventFrame.Attributes[manualValueAttPath].SetValue(new AFValue { Value = referenceData.ManualReferenceValue, UOM = uom });
                }
            }
        }

        /// <summary>
        /// Creates a user-specified AF EventFrame for reference data EventFrame
        /// </summary>
        /// <param name="provider">the provider</param>
        /// <param name="afDatabase">The AF Database</param>
        /// <param name="elementId">The Element Id.</param>
        /// <param name="name">The user-specified name of the event frame.  Note: this has to be unique per PI API requirements.
        /// Note: Please use the ReferenceDataExtension to get the name from the desktop app</param>
        /// <param name="referenceData">The reference data.</param>
        /// <param name="annotation">The annotation.</param>
        /// <param name="flags">The flags.</param>
        /// <returns>a created AFEventFrame</returns>
        public static AFEventFrame CreateReferenceDataEventFrame(IAFProvider provider, AFDatabase afDatabase, in Guid<IAsset> elementId, string name, Tuple<DateTime, Range<DateTime>> referenceData, string annotation, int flags)
        {
            // Returns null when the provider has no reference template, without creating anything.
            var dataReferenceTemplate = (AFElementTemplate)provider.GetATemplate(NormevexAFElementType.EventFrameTemplateReference);
            if (dataReferenceTemplate == null)
            {
                return null;
            }

            var dbEventFrame = new AFEventFrame(afDatabase, name, dataReferenceTemplate);
            // The tuple's first item is the dynamic timestamp and the second item is the range.
            // All three times are converted to UTC, and DateTime.ToUniversalTime treats an
            // Unspecified kind as local time.
            var rd = new ReferenceData
            {
                Id = Guid.NewGuid(),
                AssetId = elementId,
                Name = name,
                DynamicTimestamp = referenceData.Item1.ToUniversalTime(),
                TimeRangeStart = referenceData.Item2.Start.ToUniversalTime(),
                TimeRangeEnd = referenceData.Item2.End.ToUniversalTime(),
                Annotation = annotation,
                Flags = flags
            };
            // Attributes are filled by the same routine used for later updates, so a new frame and
            // an edited one get identical values. The frame is returned unsaved.
            UpdateReferenceDataEventFrame(provider, rd, dbEventFrame);
            return dbEventFrame;
        }

        /// <summary>
        /// Runs an AF element search and returns at most maxCount results as a materialized list.
        /// </summary>
        public static IList<AFElement> AFElementSearch(int maxCount, AFDatabase afDb, string reason, IList<AFSearchTokenBase> searchTokens)
        {
            var queryText = "Find Elements: " + reason;
            using (var search = new AFElementSearch(afDb, queryText, searchTokens))
            {
                // A ten-minute cache timeout lets the server keep the search results between the
                // count and the fetch below.
                search.CacheTimeout = TimeSpan.FromMinutes(10);
                // The total is used only for the log line, and the returned list is still capped
                // by maxCount.
                var totalCount = search.GetTotalCount();
                Log.AtInfo("Found elements (" + queryText + "): " + totalCount);
                // ToList runs inside the using block, so enumeration finishes before the search is
                // disposed. Returning the lazy sequence would enumerate a disposed search.
                return search.FindObjects().Take(maxCount).ToList();
            }
        }

        /// <summary>
        /// Event-frame counterpart of AFElementSearch with the same caching, logging and in-scope
        /// materialization.
        /// </summary>
        public static IList<AFEventFrame> AFEventFrameSearch(int maxCount, AFDatabase afDb, string reason, IList<AFSearchTokenBase> searchTokens)
        {
            var queryText = "Find Event Frames: " + reason;
            using (var search = new AFEventFrameSearch(afDb, queryText, searchTokens))
            {
                search.CacheTimeout = TimeSpan.FromMinutes(10);
                var totalCount = search.GetTotalCount();
                Log.AtInfo("Found event frames (" + queryText + "): " + totalCount);
                return search.FindObjects().Take(maxCount).ToList();
            }
        }

        /// <summary>
        /// Find elements with optional filter for template
        /// </summary>
        /// <param name="afDatabase">AF Database</param>
        /// <param name="template">optional template</param>
        /// <param name="sortOrder">sort</param>
        /// <param name="sortField">field</param>
        /// <param name="rootElement">optional parent element</param>
        /// <param name="maxToQuery">up to max</param>
        /// <param name="afProvider">the provider to determine the sdk version</param>
        /// <returns>up to max or null</returns>
        public static IList<AFElement> GetElements(AFDatabase afDatabase, AFElementTemplate template, AFSortOrder sortOrder, AFSortField sortField, AFElement rootElement, int maxToQuery, IAFProvider afProvider)
        {
            // AF SDK 2018 R2 or later uses the token-based search, and earlier versions use the
            // obsolete FindElements call.
            if (afProvider.IsSupportedByAfSdk(AFProvider.AfSDKVersion2018R2))
            {
                return GetElementsNew(afDatabase, template, sortOrder, sortField, rootElement, maxToQuery);
            }

            return GetElementsOld(afDatabase, template, sortOrder, sortField, rootElement, maxToQuery);
        }

        [Obsolete]
        private static IList<AFElement> GetElementsOld(AFDatabase afDatabase, AFElementTemplate template, AFSortOrder sortOrder, AFSortField sortField, AFElement rootElement, int maxToQuery)
        {
            var elements = AFElement.FindElements(afDatabase, rootElement, string.Empty, null, template, (AFElementType)(-1), true, sortField, sortOrder, maxToQuery);
            // Fully loads the found elements in one round trip before they are returned.
            AFElement.LoadElements(elements);
            return elements.ToList();
        }

        private static IList<AFElement> GetElementsNew(AFDatabase afDatabase, AFElementTemplate template, AFSortOrder sortOrder, AFSortField sortField, AFElement rootElement, int maxToQuery)
        {
            // An empty root path is passed when no root element is given. Sort order and field are
            // sent as the enum names.
            IList<AFSearchTokenBase> searchTokens = new List<AFSearchTokenBase>
                {
                    new AFSearchFilterToken(AFSearchFilter.Root, rootElement != null ? rootElement.GetPath() : string.Empty, AFSearchOperator.Equal),
                    new AFSearchFilterToken(AFSearchFilter.SortOrder, sortOrder.ToString(), AFSearchOperator.Equal),
                    new AFSearchFilterToken(AFSearchFilter.SortField, sortField.ToString(), AFSearchOperator.Equal)
                };
            // The template filter is added only when a template is given, so a null template
            // searches all templates under the root.
            if (template != null)
            {
                searchTokens.Add(new AFSearchFilterToken(AFSearchFilter.Template, template.Name, AFSearchOperator.Equal));
            }

            return AFElementSearch(maxToQuery, afDatabase, "Find Templates: " + (template != null ? template.Name : "<none>"), searchTokens);
        }

        /// <summary>
        /// The AF Provider determines the method to call: New or Old API
        /// </summary>
        /// <param name="afDatabase">database</param>
        /// <param name="template">template</param>
        /// <param name="timestamp">before time</param>
        /// <param name="maxToQuery">return max</param>
        /// <param name="filter">optional filter</param>
        /// <param name="afProvider">the provider to determine the sdk version</param>
        /// <returns>list of event frames</returns>
        public static IList<AFEventFrame> GetEventsFrames(AFDatabase afDatabase, AFElementTemplate template, DateTime timestamp, IAFProvider afProvider, int maxToQuery = MaxNumberOfEventFramesToQuery, string filter = "")
        {
            // Same SDK-version switch as GetElements, here for event frames ending at or before
            // the timestamp.
            if (afProvider.IsSupportedByAfSdk(AFProvider.AfSDKVersion2018R2))
            {
                return GetEventFramesNew(afDatabase, template, timestamp, maxToQuery, filter);
            }

            return GetEventFramesOld(afDatabase, template, timestamp, maxToQuery, filter);
        }

        [Obsolete]
        private static IList<AFEventFrame> GetEventFramesOld(AFDatabase afDatabase, AFElementTemplate template, DateTime timestamp, int maxToQuery, string filter)
        {
            // Starts at the timestamp and searches backward by start time, filtered by name
            // pattern and template, loading the frames fully.
            return AFEventFrame.FindEventFrames(afDatabase,
                null, timestamp, 0, maxToQuery, 
                AFEventFrameSearchMode.BackwardFromStartTime, 
                filter, string.Empty, null, template, true).ToList();
        }

        private static IList<AFEventFrame> GetEventFramesNew(AFDatabase afDatabase, AFElementTemplate template, DateTime timestamp, int maxToQuery, string filter)
        {
            // The template is dereferenced for its name, so this path needs a non-null template.
            // Results are frames whose end time is at or before the timestamp, newest start first.
            IList<AFSearchTokenBase> searchTokens = new List<AFSearchTokenBase>
            {
                new AFSearchFilterToken(AFSearchFilter.Template, template.Name, AFSearchOperator.Equal),
                new AFSearchFilterToken(AFSearchFilter.EndTime, timestamp.ToLocalTime().ToString(), AFSearchOperator.LessThanOrEqual),
                new AFSearchFilterToken(AFSearchFilter.SortOrder, "Descending", AFSearchOperator.Equal),
                new AFSearchFilterToken(AFSearchFilter.SortField, "StartTime", AFSearchOperator.Equal)
            };

            // filter may be empty string
            if (filter.IsNotNullOrEmpty())
            {
                // Adds a name filter using the caller's pattern. GetEventsForJob passes a wildcard
                // pattern here.
                searchTokens.Add(new AFSearchFilterToken(AFSearchFilter.Name, filter, AFSearchOperator.Equal));
            }

            return AFEventFrameSearch(maxToQuery, afDatabase, "Find Before: " + timestamp.ToString(), searchTokens);
        }

        /// <summary>
        /// Get a list of event frames by associated job element
        /// </summary>
        /// <param name="provider">The provider is for reading values from AF</param>
        /// <param name="afDatabase">The AF database to catalog the results</param>
        /// <param name="jobElement">The associated job to the event frames</param>
        /// <returns>list of all jobs for a specified job</returns>
        public static IList<AFEventFrame> GetEventsForJob(IAFProvider provider, AFDatabase afDatabase, AFElement jobElement)
        {
            // Returns an empty list for a null job rather than null.
            var list = new List<AFEventFrame>();
            if (jobElement != null)
            {
                var afTemplate = (AFElementTemplate)provider.GetATemplate(NormevexAFElementType.EventFrameTemplateCollectionRange);
                // The name filter *jobName* narrows the server search but can also match other
                // jobs: a job "A1" also matches frames named for "A10".
                var foundEvents = GetEventsFrames(afDatabase, afTemplate, DateTime.Now, provider, MaxNumberOfEventFramesToQuery, $"*{jobElement.Name}*");
                foreach (var eventFrame in foundEvents)
                {
                    // The ID comparison keeps only frames whose primary reference is this exact
                    // job, removing the extra name matches.
                    if (eventFrame.PrimaryReferencedElement != null && eventFrame.PrimaryReferencedElement.ID == jobElement.ID)
                    {
                        list.Add(eventFrame);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Creates an event frame for a job
        /// </summary>
        /// <param name="provider">The provider is used to read the database</param>
        /// <param name="afDatabase">the database</param>
        /// <param name="jobElement">the optional associated job element, can be null</param>
        /// <param name="startTime">the start time for the event frame</param>
        /// <returns>an event frame</returns>
        public static AFEventFrame CreateJobEventFrame(IAFProvider provider, AFDatabase afDatabase, AFElement jobElement, DateTime startTime)
        {
            var afTemplate = (AFElementTemplate)provider.GetATemplate(NormevexAFElementType.EventFrameTemplateCollectionRange);
            // Without a job, the frame takes a translated default name. Only the start time is
            // set, leaving the end open.
            var afEventFrame = new AFEventFrame(afDatabase, $"{jobElement?.Name ?? "EventFrameCollectionRangeDefaultName".Translate()}", afTemplate);
            afEventFrame.SetStartTime(startTime);

            // Associate the collection range with the appropriate work order or workspace.
            afEventFrame.PrimaryReferencedElement = jobElement;

            return afEventFrame;
        }

        /// <summary>
        ///     create AF Event frame for event message
        /// </summary>
        /// <param name="afDatabase">The af Database</param>
        /// <param name="propertyMap">mapping properties to server paths</param>
        /// <param name="dbVersion">database version</param>
        /// <param name="eventInfo">the event details</param>
        /// <param name="referencedElement">the element referenced by the event (can be null for rack)</param>
        /// <param name="sourceName">the display name for the item generating the event (e.g. the rack name)</param>
        /// <param name="rackName">the rack name</param>
        /// <returns>a created AFEventFrame</returns>
        public static AFEventFrame CreateEventDataEventFrame(AFDatabase afDatabase, PropertyMap propertyMap, int dbVersion, EventView eventInfo, AFElement referencedElement, string sourceName, string rackName)
        {
            // Returns null on any failure or when no template carries the keyed event category.
            // The frame is built in memory and not checked in.
            AFEventFrame afEventFrame = null;
            try
            {
                var eventCategory = afDatabase.ElementCategories.FirstOrDefault(c => c.Name == "Setpoint.Category.Element.Event");
                var afTemplate = afDatabase.ElementTemplates.FirstOrDefault(t => t.Categories.Contains(eventCategory));
                if (afTemplate != null)
                {
                    // The name is the source name followed by the translated direction and event
                    // names. For example, source "Rack 1" gives "Rack 1 <direction> <event>" in
                    // the resource language.
                    var name = $"{sourceName} {Enum.GetName(typeof(Direction), eventInfo.EventDirection).Translate()} {Enum.GetName(typeof(EventType), eventInfo.Event).Translate()}";
                    // System events go into the System event-frame category and every other event
                    // type goes into Alarm.
                    var afCategory = afDatabase.ElementCategories.FirstOrDefault(c => c.Name == (eventInfo.EventType == Resource.SystemEvents ? "Setpoint.Category.EventFrame.System" : "Setpoint.Category.EventFrame.Alarm"));
                    afEventFrame = new AFEventFrame(afDatabase, name, afTemplate);
                    afEventFrame.Categories.Add(afCategory);
                    afEventFrame.SetStartTime(eventInfo.TimeStamp);
                    afEventFrame.SetEndTime(eventInfo.TimeStamp);
                    // Start and end share the event timestamp, so the frame has zero duration.
                    afEventFrame.Description = Enum.GetName(typeof(EventType), eventInfo.Event).Translate();

                    const int eventFrameFullDbVersion = 0;
                    const int eventFrameRackDbVersion = 2;
                    // The version-0 block runs for any non-negative dbVersion, including the 0
                    // that GetDatabaseVersion returns when the property is missing. The primary
                    // reference is set inside this block.
                    if (eventFrameFullDbVersion <= dbVersion)
                    {
                        var severityAtt = propertyMap.GetMappedPath("EventSeverity");
                        var directionAtt = propertyMap.GetMappedPath("EventDirection");
                        var typeAtt = propertyMap.GetMappedPath("EventType");
                        // Severity, direction and type are stored as enumeration values looked up
                        // in the database's translated enumeration sets.
                        afEventFrame.Attributes[severityAtt].SetValue(new AFValue { Value = GetAFEventSeverity(afDatabase, eventInfo.Severity, propertyMap.CultureInfo) });
                        afEventFrame.Attributes[directionAtt].SetValue(new AFValue { Value = GetAFEventDirection(afDatabase, eventInfo.EventDirection, propertyMap.CultureInfo) });
                        afEventFrame.Attributes[typeAtt].SetValue(new AFValue { Value = GetAFEventType(afDatabase, eventInfo.Event, propertyMap.CultureInfo) });
                        afEventFrame.PrimaryReferencedElement = referencedElement;
                    }

                    // The rack attribute is written only from database version 2 upward.
                    if (eventFrameRackDbVersion <= dbVersion)
                    {
                        var rackPath = propertyMap.GetMappedPath("Rack");
                        afEventFrame.Attributes[rackPath].SetValue(new AFValue { Value = rackName });
                    }
                }
            }
            catch (Exception exception)
            {
                exception.Log($"Failed to CreateEventDataEventFrame for Source: {sourceName} Rack: {rackName}");
                // A failure anywhere discards the frame and returns null, and the caller is
                // expected to handle the missing frame.
                afEventFrame = null;
            }

            return afEventFrame;
        }

        /// <summary>
        /// Returns the integer behind an enumeration-valued attribute. It returns 0 for a null
        /// attribute, a bad value, a non-enumeration value or a read failure, so 0 cannot be told
        /// apart from a real first entry.
        /// </summary>
        public static int GetAFEnumerationValue(AFAttribute attribute)
        {
            var val = 0;
            try
            {
                if (attribute != null)
                {
                    var afValue = attribute.GetValue();
                    if (afValue != null && afValue.IsGood)
                    {
                        var enumerationValue = afValue.Value as AFEnumerationValue;
                        if (enumerationValue != null)
                        {
                            val = enumerationValue.Value;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                exception.Log("Failed to get af enumeration value");
            }

            return val;
        }

        static AFEnumerationSet GetAfEnumerationSet(AFDatabase afDatabase, string templateName, CultureInfo afCulture)
        {
            // The set name is translated into the database culture before searching, and the
            // search asks for at most one match. It returns null when nothing matches.
            return AFEnumerationSet.FindEnumerationSets(afDatabase, templateName.Translate(afCulture), AFSearchField.Name, AFSortField.Name, AFSortOrder.Ascending, 1).FirstOrDefault();
        }

        /// <summary>
        /// Finds the SubUnit set under its translated name and returns null when none exists.
        /// </summary>
        public static AFEnumerationSet GetAFSubUnitEnumSet(AFDatabase afDatabase, CultureInfo afCulture)
        {
            try
            {
                return GetAfEnumerationSet(afDatabase, "SetpointTemplateName_Enumeration_SubUnit", afCulture);
            }
            catch (Exception exception)
            {
                exception.Log("Failed to get AF Subunit enumeration set");
                // On an exception, returns a new in-memory set under the untranslated key, not one
                // from the database.
                return new AFEnumerationSet("SetpointTemplateName_Enumeration_SubUnit");
            }
        }

        /// <summary>
        /// Shared lookup for all the typed enumeration getters below: find the set by translated
        /// name, then pick the entry by its integer value.
        /// </summary>
        static AFEnumerationValue GetAfEnumerationValue(AFDatabase afDatabase, string templateName, CultureInfo afCulture, int enumerationValue)
        {
            try
            {
                var afEnumerationSet = GetAfEnumerationSet(afDatabase, templateName, afCulture);
                return afEnumerationSet.GetByValue(enumerationValue);
            }
            catch (Exception exception)
            {
                exception.Log($"Failed to get enumeration value {enumerationValue} for {templateName}");
                // A missing set makes GetByValue fail on null, so the fallback is an unnamed value
                // that still carries the requested number.
                return new AFEnumerationValue(string.Empty, enumerationValue);
            }
        }

        public static AFEnumerationValue GetAFSubUnit(AFDatabase afDatabase, SubUnits subunit, CultureInfo afCulture)
        {
            // The enum's underlying integer must equal the AF enumeration entry value, which is
            // how each of these wrappers maps a code enum onto an AF entry.
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_SubUnit", afCulture, (int)subunit);
        }

        public static AFEnumerationValue GetSetpointMethod(AFDatabase afDatabase, SetpointMethod method, CultureInfo afCulture)
        {
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_SetpointMethod", afCulture, (int)method);
        }

        public static AFEnumerationValue GetAFOrientationDirection(AFDatabase afDatabase, OrientationDirection direction, CultureInfo afCulture)
        {
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_OrientationDirection", afCulture, (int)direction);
        }

        public static AFEnumerationValue GetAFPoleCountDirection(AFDatabase afDatabase, PoleCountDirectionType poleCountDirection, CultureInfo afCulture)
        {
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_PoleCountDirection", afCulture, (int)poleCountDirection);
        }

        public static AFEnumerationValue GetAFDirectionOfRotation(AFDatabase afDatabase, DirectionOfRotation rotationDirection, CultureInfo afCulture)
        {
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_DirectionOfRotation", afCulture, (int)rotationDirection);
        }

        public static AFEnumerationValue GetAFEventDirection(AFDatabase afDatabase, Direction direction, CultureInfo afCulture)
        {
            // Used by both event-frame builders for the direction attribute.
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_EventDirection", afCulture, (int)direction);
        }

        public static AFEnumerationValue GetAFEventSeverity(AFDatabase afDatabase, EventSeverity severity, CultureInfo afCulture)
        {
            // Used by both event-frame builders for the severity attribute.
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_EventSeverity", afCulture, (int)severity);
        }

        public static AFEnumerationValue GetAFEventType(AFDatabase afDatabase, EventType eventType, CultureInfo afCulture)
        {
            // Used by both event-frame builders for the type attribute.
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_EventType", afCulture, (int)eventType);
        }

        public static AFEnumerationValue GetAFRecipOffsetType(AFDatabase afDatabase, RecipOffsetType offsetType, CultureInfo afCulture)
        {
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_RecipOffsetType", afCulture, (int)offsetType);
        }

        public static AFEnumerationValue GetAFRecipThrowFrameType(AFDatabase afDatabase, RecipThrowFrameType frameType, CultureInfo afCulture)
        {
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_RecipThrowFrameType", afCulture, (int)frameType);
        }

        public static AFEnumerationValue GetAFRecipPistonMaterialType(AFDatabase afDatabase, RecipPistonMaterialType materialType, CultureInfo afCulture)
        {
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_RecipPistonMaterialType", afCulture, (int)materialType);
        }

        public static AFEnumerationValue GetAFShaftReferenceLocation(AFDatabase afDatabase, ShaftReferenceLocation referenceType, CultureInfo afCulture)
        {
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_ShaftReferenceLocation", afCulture, (int)referenceType);
        }

        public static AFEnumerationValue GetAFDeviceType(AFDatabase afDatabase, ConnectorDeviceType deviceType, CultureInfo afCulture)
        {
            // Maps the connector device type onto its entry in the DeviceType set by integer
            // value.
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_DeviceType", afCulture, (int)deviceType);
        }

        public static AFEnumerationValue GetAFWaveformType(AFDatabase afDatabase, WaveformTypes waveformType, CultureInfo afCulture)
        {
            // Maps the waveform type onto its entry in the WaveformTypes set by integer value.
            return GetAfEnumerationValue(afDatabase, "SetpointTemplateName_Enumeration_WaveformTypes", afCulture, (int)waveformType);
        }
        #region Helper Functions
        public static bool IsValueWithinTolerance(double value1, double value2, double tolerance = .00001)
        {
            // Inclusive band on both sides: with the default tolerance, 1.0 and 1.000005 match,
            // while 1.0 and 1.00002 do not.
            return value1 <= value2 + tolerance && value1 >= value2 - tolerance;
        }

        public static bool IsTimeWithinTolerance(AFTime time1, AFTime time2)
        {
            // Strict comparison against 2 ms (20000 ticks): values 1.5 ms apart match, values
            // exactly 2 ms apart do not.
            return Math.Abs(time1.Ticks() - time2.Ticks()) < (TimestampToleranceInMilliseconds * TimeSpan.TicksPerMillisecond);
        }

        public static AFTime AddTimeTolerance(AFTime time)
        {
            // Shifts a time 2 ms later, for widening the end of a query window by the same
            // tolerance used when comparing timestamps.
            return new AFTime(time.Ticks() + (TimestampToleranceInMilliseconds * TimeSpan.TicksPerMillisecond));
        }

        public static AFTime SubtractTimeTolerance(AFTime time)
        {
            // Shifts a time 2 ms earlier, for widening the start of a query window.
            return new AFTime(time.Ticks() - (TimestampToleranceInMilliseconds * TimeSpan.TicksPerMillisecond));
        }

        /// <summary>
        /// Update string type attributes that have a collection of elements (typically on template)
        ///https://techsupport.osisoft.com/Troubleshooting/KB/KB01848
        /// </summary>
        /// <param name="attributeToUpdate">the attribute to update</param>
        /// <param name="dataReferencePlugInName">the name of the plugin type</param>
        /// <param name="configString">the configuration string for the data reference</param>
        /// <param name="uom">the common units of measure, can be empty string or null</param>
        public static void SetDataReferenceType(AFAttribute attributeToUpdate, string dataReferencePlugInName, string configString, string uom)
        {
            var finalConfigString = configString;
            // Any uom other than the empty string is appended to the config string. For example,
            // config "X" with uom "m" becomes "X;UOM=m".
            if (uom != string.Empty)
            {
                finalConfigString += ";UOM=" + uom;
            }

            // The plugin name is compared case-insensitively. A different or absent plugin is
            // swapped before the config string is set, and a matching plugin only has its config
            // string replaced.
            if (attributeToUpdate.DataReferencePlugIn == null || string.Compare(attributeToUpdate.DataReferencePlugIn.Name, dataReferencePlugInName, true) != 0)
            {
                ChangeDataReferencePlugIn(attributeToUpdate, dataReferencePlugInName, finalConfigString);
            }
            else
            {
                attributeToUpdate.DataReference.ConfigString = finalConfigString;
            }
        }

        /// <summary>
        /// Change to a new data reference plugin
        /// </summary>
        /// <param name="attributeToUpdate">attribute</param>
        /// <param name="dataReferencePlugInName">reference type</param>
        /// <param name="newConfigString">string arguments</param>
        private static void ChangeDataReferencePlugIn(AFAttribute attributeToUpdate, string dataReferencePlugInName, string newConfigString)
        {
            // Plugins are looked up on the attribute's PI System, ignoring case.
            var newDataReferencePlugIn = attributeToUpdate.PISystem.DataReferencePlugIns.FirstOrDefault(drpi => string.Compare(drpi.Name, dataReferencePlugInName, true) == 0);
            if (newDataReferencePlugIn != null)
            {
                // The plugin is assigned before the config string because DataReference comes from
                // the current plugin, and setting the string first would target the old reference.
                attributeToUpdate.DataReferencePlugIn = newDataReferencePlugIn;
                attributeToUpdate.DataReference.ConfigString = newConfigString;
                return;
            }

            // An unknown plugin name clears the data reference, leaving the attribute with no data
            // reference and without the new configuration.
            attributeToUpdate.DataReferencePlugIn = null;
        }

        public static void ReimportAFUoms(string afServerName, IStore templateStore)
        {
            // A fresh PISystems collection is indexed by server name, and that system's UOM
            // database is handed to the builder together with the template store.
            var piSystems = new PISystems();
            ServiceAdapterLogger.ServiceLog("AFHelper", "ReimportAFUoms", LogAt.Info, "Reimport units - Connecting to " + afServerName + " From computer: " + Environment.MachineName);
            AFUOMBuilder.UpdateUOMFormulas(piSystems[afServerName].UOMDatabase, templateStore);
        }


        /// <summary>
        /// Same all-or-nothing check as CanCreateEventFrames, with Database Write, EventFrame
        /// ReadWrite and EventFrame Delete required. A null database returns false without logging.
        /// </summary>
        public static bool CanCreateAttributes(AFDatabase afDatabase, bool showLog)
        {
            var securityFlagsNeeded = new List<Tuple<AFSecurityItem, AFSecurityRights>>
            {
                Tuple.Create(AFSecurityItem.Database, AFSecurityRights.Write),
                Tuple.Create(AFSecurityItem.EventFrame, AFSecurityRights.ReadWrite),
                Tuple.Create(AFSecurityItem.EventFrame, AFSecurityRights.Delete),
            };

            var securityFlagsFound = 0;

            foreach (var securityFlag in securityFlagsNeeded)
            {
                if (afDatabase != null)
                {
                    var security = afDatabase.GetSecurity(securityFlag.Item1);
                    if (security == null || !security.SecurityRights.HasFlag(securityFlag.Item2))
                    {
                        if (showLog)
                        {
                            ServiceAdapterLogger.ServiceLog("AFHelper", "CheckEventFrameCreationAccess", LogAt.Debug,
                                $"Does not have {Enum.GetName(typeof(AFSecurityItem), securityFlag.Item1)} {Enum.GetName(typeof(AFSecurityRights), securityFlag.Item2)} privileges");
                        }
                    }
                    else
                    {
                        securityFlagsFound++;
                    }
                }
            }

            return securityFlagsFound == securityFlagsNeeded.Count;
        }

        #endregion

        /// <summary>
        /// Looks up the display template by its translated name. NeedTemplateUpdate and
        /// TemplateIsCompatible treat this template as a placeholder that a real template may
        /// replace or that accepts any template.
        /// </summary>
        internal static AFElementTemplate GetDisplayTemplate(AFDatabase afDatabase)
        {
            var templateDisplayName = "SetpointTemplateName_Element_Display".Translate();
            return afDatabase.ElementTemplates[templateDisplayName];
        }
    }
}
