/*
 * Validates configuration nodes against the AF database, checks and upgrades that database, and
 * builds asset element paths. The node validators share one pattern. Each puts rack and record ids
 * into an extended-property dictionary and hands it, with the database, version and property map,
 * to a node object's Validate. The database checks are guarded by flags, so each check runs once
 * per successful pass. They can also rename legacy names, import the template library and unit
 * definitions, and switch the working culture to match the template file found. When any of them
 * fails, TestDatabase is cleared and an exception is thrown.
 */
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using Setpoint.Core.Domain;
using Machine = Setpoint.Core.Domain.Machine;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public partial class SetpointPiAFManager : IAFManager, IAFManagerEvents
    {
        #region Node Validation

        /// <summary>
        /// Builds the id properties for a waveform under its measurement and validates it. A
        /// waveform is skipped when its parent measurement has no PI tags.
        /// </summary>
        private IList<AFValue> ValidateWaveform(
            Waveform waveform
            , Measurement measurement
            , SystemRecord rackRecord
            , IList<Record> configRecords
            , AFElement element
            , AFElement speedReferenceElement
            , PIServer piServer
            , IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            AFNodeWaveform waveformNode = new AFNodeWaveform();
            IDictionary<string, object> extendedProperties = new Dictionary<string, object>
            {
                { GetRackIdProperty(), rackRecord.Id  },
                { GetRecordIdProperty(), measurement.Id  },
                { GetWaveformIdProperty(), waveform.Id }

            };
            // The lookup uses the measurement id, not the waveform id, because tags are mapped per
            // measurement. Without an entry, an empty list is returned and Validate is never
            // called.
            if (!piTagMap.ContainsKey(measurement.Id))
            {
                return new List<AFValue>();
            }

            // The speed reference element is the only parent element. The PI server name is passed
            // as the sole server name, and the display name is empty for waveforms.
            return waveformNode.Validate(element, waveform, "", configRecords, new List<AFElement>() { speedReferenceElement }, myPropertyMap,
                TestDatabase, GetVersion(), new List<string>() { piServer.Name }, null, extendedProperties, piTagMap);
        }

        /// <summary>
        /// Validates a measurement node. Tagless measurements are still validated when the
        /// configuration marks them as simulated.
        /// </summary>
        private IList<AFValue> ValidateMeasurement(
            Measurement measurement
            , SystemRecord rackRecord
            , IList<Record> configRecords
            , AFElement element
            , AFElement speedReferenceElement
            , PIServer piServer
            , IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            AFNodeMeasurement measurementNode = new AFNodeMeasurement();
            IDictionary<string, object> extendedProperties = new Dictionary<string, object>
            {
                { GetRackIdProperty(), rackRecord.Id  },
                { GetRecordIdProperty(), measurement.Id  }
            };

            // Skips only when both conditions hold. A simulated measurement with no PI tags still
            // goes on to Validate.
            if (!piTagMap.ContainsKey(measurement.Id) && !measurement.IsSimulated(configRecords))
            {
                return new List<AFValue>();
            }

            return measurementNode.Validate(element, measurement, measurement.DisplayName, configRecords, new List<AFElement>() { speedReferenceElement }, myPropertyMap,
                TestDatabase, GetVersion(), new List<string>() { piServer.Name }, null, extendedProperties, piTagMap);
        }

        /// <summary>
        /// Validates a channel element against its configuration. The order property holds the
        /// channel description taken from the configuration records.
        /// </summary>
        private IList<AFValue> ValidateChannel(
            Channel channel
            , SystemRecord rackRecord
            , IList<Record> configRecords
            , AFElement element
            , AFElement rackElement
            , AFElement speedReferenceElement
            , AFElement primaryMeasurementElement
            , AFElement relatedThrowElement
            , IDictionary<Guid, AFElement> afElementMap)
        {
            IDictionary<string, object> extendedProperties = new Dictionary<string, object>
            {
                { GetRackIdProperty(), rackRecord.Id  },
                { GetRecordIdProperty(), channel.Id  },
                { GetOrderProperty(), CoreConfigurationHelper.GetChannelDescription(configRecords, channel.Id) }
            };
            AFNodeChannel channelNode = new AFNodeChannel();
            // A HydroChannel record whose ChannelId matches this channel switches validation to
            // the hydro-specific node type. Otherwise the plain channel node is used.
            if (configRecords.OfType<HydroChannel>().Any(rec => rec.ChannelId == channel.Id))
            {
                channelNode = new AFNodeHydroChannel();
            }
            // Parent elements are passed in a fixed order: rack, speed reference, primary
            // measurement, related throw. The node may depend on these positions. Channels pass
            // the element map rather than PI server names or a tag map.
            var parentElements = new List<AFElement>() { rackElement, speedReferenceElement, primaryMeasurementElement, relatedThrowElement };
            return channelNode.Validate(element, channel, channel.DisplayName, configRecords, parentElements, myPropertyMap,
                TestDatabase, GetVersion(), null, afElementMap, extendedProperties, null);
        }

        /// <summary>
        /// Validates a bearing element built from two channel elements. It reads each channel's
        /// record id from that channel element's extended properties, so both elements must already
        /// carry the record id key.
        /// </summary>
        private IList<AFValue> ValidateBearing(
            SystemRecord rackRecord
            , AFElement bearingElement
            , AFElement chan1Element
            , AFElement chan2Element)
        {
            AFNodeBearing bearingNode = new AFNodeBearing();
            // The bearing flag is stored as the string form of true, not as a bool. The channel
            // ids are copied from the channel elements rather than taken from configuration
            // records.
            IDictionary<string, object> extendedProperties = new Dictionary<string, object>
            {
                { GetRackIdProperty(), rackRecord.Id  },
                {
                    GetIsBearingProperty(), true.ToString()
                },
                { GetChannel1IdProperty(), chan1Element.ExtendedProperties[GetRecordIdProperty()] },
                { GetChannel2IdProperty(), chan2Element.ExtendedProperties[GetRecordIdProperty()] }

            };

            // A bearing has no configuration record, so the record, name and config list are empty
            // or null. The two channel elements serve as the parents.
            return bearingNode.Validate(bearingElement, null, "", null, new List<AFElement>() { chan1Element, chan2Element }, myPropertyMap,
                TestDatabase, GetVersion(), null, null, extendedProperties, null);
        }

        /// <summary>
        /// Validates a machine element. Unlike the other nodes, it passes no parent elements and
        /// adds the rack element's name to the PI server name list.
        /// </summary>
        private IList<AFValue> ValidateMachine(
            Machine machine
            , SystemRecord rackRecord
            , IList<Record> configRecords
            , AFElement element
            , AFElement rackElement
            , PIServer piServer
            , IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            AFNodeMachine machineNode = new AFNodeMachine();
            IDictionary<string, object> extendedProperties = new Dictionary<string, object>
            {
                { GetRackIdProperty(), rackRecord.Id  },
                { GetRecordIdProperty(), machine.Id  }
            };

            return machineNode.Validate(element, machine, machine.DisplayName, configRecords, null, myPropertyMap,
                TestDatabase, GetVersion(), new List<string>() { piServer.Name, rackElement.Name }, null, extendedProperties, piTagMap);
        }

        #endregion

        #region Database Validation

        /// <summary>
        /// Checks every database-level extended property against its expected value once per
        /// manager. Each entry in databaseExtendedProperties is a tuple of current name, legacy
        /// name, default value and value type.
        /// </summary>
        private void VerifyDatabaseExtendedProperties()
        {
            if (hasVerifiedDatabaseExtendedProperties)
            {
                return;
            }

            foreach (var extendedPropertyToken in databaseExtendedProperties)
            {
                var tokenName = extendedPropertyToken.Item1;
                var tokenLegacyName = extendedPropertyToken.Item2;
                var defaultTokenValue = extendedPropertyToken.Item3;
                var extendedPropertyType = extendedPropertyToken.Item4;

                object tokenValue;
                // Property resolution runs in three steps. The current name is tried first. If it
                // is missing, the legacy name is tried and renamed to the current name. If both
                // are missing, the default is written, which makes the comparison below pass for
                // that key.
                if (!TestDatabase.ExtendedProperties.TryGetValue(tokenName, out tokenValue))
                {
                    if (!TestDatabase.ExtendedProperties.TryGetValue(tokenLegacyName, out tokenValue))
                    {
                        tokenValue = defaultTokenValue;
                        this.databaseManager.SetExtendedProperty(TestDatabase, tokenName, tokenValue);
                    }
                    else
                    {
                        this.databaseManager.RenameExtendedProperty(TestDatabase, tokenLegacyName, tokenName);
                    }
                }

                // String values are compared case-insensitively under GetCulture(). Int values are
                // compared after Convert.ToInt32 on both sides. Any other type is never rejected.
                // Because SetCulture can replace the default at index 1, the culture entry is
                // checked against the culture most recently chosen.
                if ((extendedPropertyType == AfExtendedPropertyType.String &&
                     string.Compare(tokenValue.ToString(), defaultTokenValue.ToString(), true,
                         GetCulture()) != 0)
                    || (extendedPropertyType == AfExtendedPropertyType.Int &&
                        Convert.ToInt32(tokenValue) != Convert.ToInt32(extendedPropertyToken.Item3)))
                {
                    // Clearing TestDatabase before throwing means later calls cannot keep using a
                    // database that failed the check.
                    TestDatabase = null;
                    throw new Exception("Extended properties are not correct.  Key: " + tokenName + " Expected Value: " + defaultTokenValue + " Current Value: " + tokenValue);
                }
            }

            // The flag is set only after every entry passes. After a throw, the next call runs the
            // whole check again.
            hasVerifiedDatabaseExtendedProperties = true;
        }

        /// <summary>
        /// Imports every .xml file found in an AFExtensions folder under path, including
        /// subfolders, into TestDatabase. If the folder is missing, nothing is imported.
        /// </summary>
        private void ImportAFExtensions(string path)
        {
            var aFExtensionDirectory = Path.Combine(path, "AFExtensions");
            var aFExtensionFileExt = "*.xml";
            if (Directory.Exists(aFExtensionDirectory))
            {
                var AFExtensionFiles = Directory.EnumerateFiles(aFExtensionDirectory, aFExtensionFileExt, SearchOption.AllDirectories);
                foreach (var aFextionFile in AFExtensionFiles)
                {
                    try
                    {
                        this.databaseManager.Import(TestDatabase, aFextionFile);
                    }
                    catch (Exception ex)
                    {
                        // The first import failure stops the loop. Files imported before it stay
                        // imported.
                        var infoMsg = string.Format(("FailedImportAfExtensions").Translate(), aFextionFile);
                        ex.Log(infoMsg);
                        // The PI system and database names are read before TestDatabase is
                        // cleared, because they are needed for the exception message afterwards.
                        var piSystemName = TestDatabase.PISystem.Name;
                        var dbName = TestDatabase.Name;
                        TestDatabase = null;
                        throw new SetpointTemplatesNotImportedException(piSystemName, dbName, infoMsg);
                    }

                }
            }
        }

        /// <summary>
        /// Brings the template library up to date once per manager. The order is rename legacy
        /// objects, import the library file, then record the version. The flag is set only if all
        /// three steps finish without throwing.
        /// </summary>
        private void VerifyDatabaseLibrary(string path)
        {
            if (hasVerifiedDatabaseLibrary)
            {
                return;
            }

            // Renaming comes before the import, so the imported templates line up with renamed
            // objects instead of being added next to the old names.
            RenameLibraryObjects();

            string setpointLibraryFilePath = GetSetpointLibraryFile(path);
            this.databaseManager.Import(TestDatabase, setpointLibraryFilePath);
            // The version property is written only after a successful import, so it reflects the
            // library that was actually loaded.
            this.databaseManager.SetExtendedProperty(TestDatabase, GetVersionProperty(), GetVersion());

            hasVerifiedDatabaseLibrary = true;
        }

        /// <summary>
        /// Renames templates, enumeration sets, categories and extended properties from the old
        /// name prefix to the new one. Changes are checked in only if at least one rename happened.
        /// </summary>
        private void RenameLibraryObjects()
        {
            var AFObjectsNeedRenaming = false;

            var templates = this.databaseManager.GetTemplates(TestDatabase);
            foreach (var template in templates)
            {
                // A rename is skipped, with a warning, when the new name already exists in the
                // same collection under a case-insensitive match. This avoids creating two objects
                // with the same name.
                if (template.Name.StartsWith(DatabaseLibraryObjectOldPrefix))
                {
                    var newName = DatabaseLibraryObjectNewPrefix + template.Name.Substring(DatabaseLibraryObjectOldPrefix.Length);
                    if (templates.All(existing => string.Compare(existing.Name, newName, true, GetCulture()) != 0))
                    {
                        template.Name = newName;
                        AFObjectsNeedRenaming = true;
                    }
                    else
                    {
                        Log.AtWarning("AF Database contains obsolete and newer versions of the same template: " + template.Name + " and " + newName);
                    }
                }
            }

            // Enumeration sets follow the same rename-or-warn rule as templates.
            var enumerations = this.databaseManager.GetEnumerations(TestDatabase);
            foreach (var enumeration in enumerations)
            {
                if (enumeration.Name.StartsWith(DatabaseLibraryObjectOldPrefix))
                {
                    var newName = DatabaseLibraryObjectNewPrefix + enumeration.Name.Substring(DatabaseLibraryObjectOldPrefix.Length);
                    if (enumerations.All(existing => string.Compare(existing.Name, newName, true, GetCulture()) != 0))
                    {
                        enumeration.Name = newName;
                        AFObjectsNeedRenaming = true;
                    }
                    else
                    {
                        Log.AtWarning("AF Database contains obsolete and newer versions of the same enumeration set: " + enumeration.Name + " and " + newName);
                    }
                }
            }

            // Categories follow the same rename-or-warn rule as templates.
            var categories = this.databaseManager.GetCategories(TestDatabase);
            foreach (var category in categories)
            {
                if (category.Name.StartsWith(DatabaseLibraryObjectOldPrefix))
                {
                    var newName = DatabaseLibraryObjectNewPrefix + category.Name.Substring(DatabaseLibraryObjectOldPrefix.Length);
                    if (categories.All(existing => string.Compare(existing.Name, newName, true, GetCulture()) != 0))
                    {
                        category.Name = newName;
                        AFObjectsNeedRenaming = true;
                    }
                    else
                    {
                        Log.AtWarning("AF Database contains obsolete and newer versions of the same category: " + category.Name + " and " + newName);
                    }
                }
            }

            // The keys are copied to a list first, because RenameExtendedProperty changes the
            // dictionary that is being iterated over.
            var extendedPropertyNames = TestDatabase.ExtendedProperties.Keys.ToList();
            foreach (var propertyName in extendedPropertyNames)
            {
                // Only extended properties whose names start with this literal prefix are
                // considered. The substring offset combines the lengths of both prefix constants.
                if (propertyName.StartsWith("Normevex.Setpoint."))
                {
                    var newName = DatabaseLibraryObjectNewPrefix + propertyName.Substring(DatabaseLibraryObjectOldPrefix.Length + DatabaseLibraryObjectNewPrefix.Length);
                    if (extendedPropertyNames.All(existing => string.Compare(existing, newName, true, GetCulture()) != 0))
                    {
                        this.databaseManager.RenameExtendedProperty(TestDatabase, propertyName, newName);
                        AFObjectsNeedRenaming = true;
                    }
                    else
                    {
                        Log.AtWarning("AF Database contains obsolete and newer versions of the same extended property: " + propertyName + " and " + newName);
                    }
                }
            }

            if (AFObjectsNeedRenaming)
            {
                // Check in the changes so the download properties aren't lost when importing templates
                TestDatabase.CheckIn();
            }
        }

        /// <summary>
        /// Imports the unit definitions into the PI system's UOM database once per manager, using
        /// the current culture.
        /// </summary>
        private void VerifyUOMDatabase()
        {
            if (hasVerifiedUOMDatabase)
            {
                return;
            }

            Log.AtInfo("Attempting To Import Setpoint Units");
            uomBuilder.ImportUnits(TestDatabase.PISystem.UOMDatabase, setpointTemplateStore, GetCulture());

            hasVerifiedUOMDatabase = true;
        }

        /// <summary>
        /// Finds the template library file in path for the current culture and falls back to the
        /// culture-neutral file. The working culture may change as a side effect.
        /// </summary>
        private string GetSetpointLibraryFile(string path)
        {
            var folderPath = path;
            var culture = GetCulture();
            // For a culture whose two-letter name is "de", the pattern becomes "Setpoint_de*.xml".
            var fileNameBase = $"Setpoint_{culture.TwoLetterISOLanguageName}";
            var fileExt = $"{fileNameBase}*.xml";
            Log.AtInfo("Checking for template file.  Checking for " + folderPath + "\\" + fileExt);
            var files = Directory.GetFiles(folderPath, fileExt);

            // The fallback pattern "Setpoint*.xml" also matches cultured files of other languages.
            // If nothing matches at all, TestDatabase is cleared and the not-found exception is
            // thrown.
            if (files is null || !files.Any())
            {
                /* No file was found with the desired culture. Run without culture information. */
                var is_error = true;
                fileNameBase = $"Setpoint";
                fileExt = $"{fileNameBase}*.xml";
                Log.AtWarning("Cultured template file is missing.  Checking for default template.  Checking for " + folderPath + "\\" + fileExt);
                files = Directory.GetFiles(folderPath, fileExt);
                if (files != null && files.Any()) { is_error = false; }
                if (is_error)
                {
                    Log.AtError("Template file is missing.  Check for " + folderPath + "\\" + fileExt);
                    TestDatabase = null;
                    throw new SetpointTemplateNotFoundException(folderPath, fileExt);
                }
            }

            // When several files match, the first one returned by Directory.GetFiles is used.
            var filePath = files.FirstOrDefault();
            // If the chosen file's culture differs from the current one, for example
            // "Setpoint_fr.xml" under "de", SetCulture("fr") makes GetCulture return that culture
            // from then on.
            var fileCulture = GetFileCulture(culture.TwoLetterISOLanguageName, filePath);
            if (string.Compare(fileCulture, culture.TwoLetterISOLanguageName, true, GetCulture()) != 0)
            {
                SetCulture(fileCulture);
            }

            return filePath;
        }

        /// <summary>
        /// Takes the culture from the part of the file name after the first underscore.
        /// "Setpoint_fr.xml" gives "fr". "Setpoint.xml" splits into one part and keeps
        /// defaultCulture, or "EN-US" if that is empty.
        /// </summary>
        private static string GetFileCulture(string defaultCulture, string filePath)
        {
            var newCulture = defaultCulture.IsNotNullOrEmpty() ? defaultCulture : "EN-US";
            var cultureCheck = Path.GetFileNameWithoutExtension(filePath).Split('_');
            if (cultureCheck != null && cultureCheck.Length > 1)
            {
                newCulture = cultureCheck[1];
            }

            return newCulture;
        }

        #endregion

        #region Shared Data

        /// <summary>
        /// The version is the default value of the first database property tuple, converted to an
        /// int.
        /// </summary>
        private int GetVersion()
        {
            return Convert.ToInt32(databaseExtendedProperties[0].Item3);
        }

        /// <summary>
        /// Returns the name of that same first tuple, which is the key the version is stored under.
        /// </summary>
        private string GetVersionProperty()
        {
            return databaseExtendedProperties[0].Item1;
        }

        /// <summary>
        /// The element property keys are fixed positions in ElementProperties, from rack id at
        /// index 0 to instrument root at index 8.
        /// </summary>
        private static string GetRackIdProperty()
        {
            return ElementProperties[0];
        }

        public static string GetRecordIdProperty()
        {
            return ElementProperties[1];
        }

        public static string GetWaveformIdProperty()
        {
            return ElementProperties[2];
        }

        public static string GetChannel1IdProperty()
        {
            return ElementProperties[3];
        }

        public static string GetChannel2IdProperty()
        {
            return ElementProperties[4];
        }

        public static string GetOrderProperty()
        {
            return ElementProperties[5];
        }

        public static string GetIsBearingProperty()
        {
            return ElementProperties[6];
        }

        public static string GetIsAssetProperty()
        {
            return ElementProperties[7];
        }

        public static string GetIsInstrumentRootProperty()
        {
            return ElementProperties[8];
        }

        /// <summary>
        /// The second database property tuple holds the culture name. When it is empty, the
        /// thread's current culture is used. Otherwise a CultureInfo is built from the stored name.
        /// </summary>
        private CultureInfo GetCulture()
        {
            return !databaseExtendedProperties[1].Item3.ToString().IsNotNullOrEmpty() ? CultureInfo.CurrentCulture : new CultureInfo(databaseExtendedProperties[1].Item3.ToString());
        }

        /// <summary>
        /// Tuples are immutable, so the entry is replaced with a new tuple that keeps both names
        /// and sets the culture as a String value.
        /// </summary>
        private void SetCulture(string cultureString)
        {
            databaseExtendedProperties[1] = Tuple.Create(databaseExtendedProperties[1].Item1, databaseExtendedProperties[1].Item2, (object)cultureString, AfExtendedPropertyType.String);
        }

        
        /// <summary>
        /// Walks an asset path from the root down and returns the deepest element that exists. It
        /// returns null if even the first segment is missing.
        /// </summary>
        public static AFElement GetLeafNode(AFDatabase afDatabase, string assetPath)
        {
            AFElement parentNode = null;
            // Both slash kinds separate segments. Outer slashes and spaces are trimmed first, so
            // "\\Plant/Unit1\\" gives "Plant" and "Unit1".
            var assetNodes = assetPath.Trim('\\', '/', ' ').Split('\\', '/');
            foreach (var segment in assetNodes)
            {
                // A trailing '*' marks an asset in CreateAssets. Here it is stripped so the lookup
                // uses the plain element name. Empty segments, such as those from doubled slashes,
                // are skipped.
                var newAssetName = segment.TrimEnd('*').Trim();
                if (String.IsNullOrEmpty(newAssetName))
                {
                    continue;
                }

                var assetNode = AFHelper.GetAFElement(afDatabase, parentNode, newAssetName);
                // The walk stops at the first missing or deleted element, so later segments are
                // never looked up.
                if (assetNode is null || assetNode.IsDeleted)
                {
                    break;
                }

                parentNode = assetNode;
            }

            return parentNode;
        }

        /// <summary>
        /// Creates or reuses one element per segment of the job prefix followed by the asset root.
        /// Each element is nested under the previous one. The last element is returned, or null
        /// when there are no segments.
        /// </summary>
        public static AFElement CreateAssets(AFDatabase afDatabase, AFElement rackElement, string jobPrefix, string assetRoot, IList<AFElement> assetNodes, IDictionary<Guid, AFElement> existingElementMap)
        {
            AFElement parentNode = null;

            var pathSegments = new List<string>();
            if (jobPrefix.IsNotNullOrEmpty())
            {
                pathSegments.Append(SplitAssetPath(jobPrefix));
            }
            if (assetRoot.IsNotNullOrEmpty())
            {
                pathSegments.Append(SplitAssetPath(assetRoot));
            }

            // Each segment may end in '*' to mark it as an asset and may carry a "[Template]"
            // suffix. For example, "Pump A [PumpTpl]*" creates "Pump A" from PumpTpl and marks it
            // as an asset.
            foreach (var segment in pathSegments)
            {
                var nodeName = segment.Trim();
                if (String.IsNullOrEmpty(nodeName)) { continue; }
                // The '*' flag is read before trimming. A segment made only of '*' is skipped
                // after the trim.
                var isAsset = nodeName.EndsWith("*");
                nodeName = nodeName.TrimEnd('*').Trim();
                if (String.IsNullOrEmpty(nodeName)) { continue; }
                var template = GetAssetTemplate(afDatabase, nodeName, out string newAssetName);
                // A segment named "Normevex Instruments", in any case, is not created. The rack
                // element takes its place as the parent for the following segments.
                if (String.Compare(newAssetName, "Normevex Instruments", true) == 0)
                {
                    parentNode = rackElement;
                    continue;
                }
                var node = parentNode;
                bool new_ele;
                // CreateAFElement returns the new or existing child under the current parent. That
                // child becomes the parent for the next segment.
                parentNode = AFHelper.CreateAFElement(afDatabase, node, newAssetName, String.Empty, template, out new_ele);
                // If the element's template does not fit the requested template, the mismatch is
                // logged and an exception is thrown. Elements created before this point are left
                // as they are.
                if (!AFHelper.TemplateIsCompatible(afDatabase, parentNode.Template, template))
                {
                    var statusMessage = string.Format(RackErrorStatusSetpointTemplateMismatch.Translate(), parentNode.Name, parentNode.Template.Name, template.Name);
                    ServiceAdapterLogger.ServiceLog("AFHierarchyBuilder", "Check Template", LogAt.Error, statusMessage);
                    throw new SetpointTemplatesNotImportedException(afDatabase.PISystem.Name, afDatabase.Name, statusMessage);
                }
                // Every element on the path is recorded in the caller's map by its AF id,
                // overwriting any earlier entry for that id.
                existingElementMap[parentNode.ID] = parentNode;
                // Asset-marked elements are added to the caller's list only once, even when
                // several paths pass through them.
                if (isAsset)
                {
                    if (!assetNodes.Contains(parentNode))
                    {
                        assetNodes.Add(parentNode);
                    }
                }
            }

            return parentNode;
        }

        /// <summary>
        /// Splits a path on both slash kinds after trimming outer slashes and spaces, and drops
        /// empty segments.
        /// </summary>
        private static string[] SplitAssetPath(string assetPath)
        {
            return assetPath.Trim('\\', '/', ' ').Split(new char[] { '\\', '/' })
                .Where(x => x != string.Empty).ToArray();
        }

        /// <summary>
        /// Splits "Name [Template]" into a name and a template. When no valid bracket pair with
        /// text on both sides is found, the whole name is kept and the display template is used.
        /// </summary>
        private static AFElementTemplate GetAssetTemplate(AFDatabase afDatabase, string assetName, out string newAssetName)
        {
            var template = AFHelper.GetDisplayTemplate(afDatabase);
            newAssetName = assetName;
            // A '[' at index 0 or a missing ']' leaves the name unchanged. "[X]" therefore stays
            // the asset name "[X]".
            int openBracketIndex = assetName.IndexOf('[');
            if (openBracketIndex > 0)
            {
                int closeBracketIndex = assetName.IndexOf(']', openBracketIndex);
                if (closeBracketIndex > 0)
                {
                    var namePart = assetName.Substring(0, openBracketIndex).Trim();
                    var templateNamePart = assetName.Substring(openBracketIndex + 1, (closeBracketIndex - (openBracketIndex + 1))).Trim();
                    if (namePart.IsNotNullOrEmpty() && templateNamePart.IsNotNullOrEmpty())
                    {
                        newAssetName = namePart;
                        // The first template matching the bracketed name is used. If none matches,
                        // the template is null, even though the name has already been shortened.
                        template = AFElementTemplate.FindElementTemplates(afDatabase, templateNamePart, AFSearchField.Name, AFSortField.Name, AFSortOrder.Ascending, 1).FirstOrDefault();
                    }
                }
            }

            return template;
        }

        #endregion

    }
}
