/*
 * Creates or reopens an AF database on a PI system, imports XML into it, edits its extended
 * properties and queries its templates, categories, enumeration sets and elements. Create produces
 * the AFDatabase that the other methods take. It leaves the PI system connected and clears pending
 * check-outs on a database that already exists. Import serializes work per database name and
 * checks in after each import, so imported changes are committed before the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core;
using Normevex.Core.Domain;
using OSIsoft.AF;
using OSIsoft.AF.Asset;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFDatabaseManager
    {
        /// <summary>
        /// If the database already exists, its PI system is disconnected first. The name is then
        /// checked for '*' and looked up again. A missing database is added; an existing one has
        /// its check-outs undone. On both paths the PI system is connected again before the
        /// database is returned.
        /// </summary>
        public AFDatabase Create(PISystem piSystem, string databaseName)
        {
            var database = piSystem.Databases[databaseName];
            if (database != null)
            {
                Log.AtWarning("AF Database: " + database.Name + " has been disconnected");
                database.PISystem.Disconnect();
            }
            if (databaseName.Contains('*'))
            {
                throw new Exception("Database name cannot contain an *");
            }
            database = piSystem.Databases[databaseName];
            if (database == null)
            {
                Log.AtInfo("Creating database: " + databaseName);
                database = piSystem.Databases.Add(databaseName);
                if (database == null)
                {
                    throw new Exception("Failed to add database to AF");
                }
            }
            else
            {
                if (database.HasItemsCheckedOut)
                {
                    Log.AtInfo("Undoing check outs in database: " + databaseName);
                    database.UndoCheckOut(false);
                }
                Log.AtInfo("Found database: " + databaseName);
            }
            database.PISystem.Connect();
            return database;
        }

        public void Import(AFDatabase database, string xmlFile)
        {
            // Locking on the interned lower-cased name gives every caller that imports into the
            // same database name, in any letter case, one shared lock object. Imports into one
            // database therefore run one at a time, while imports into different databases can run
            // in parallel.
            lock (string.Intern(database.Name.ToLower()))
            {
                // Objects from the XML may be created or updated; the returned count is only
                // logged.
                var objectsChanged = database.PISystem.ImportXml(database, PIImportMode.AllowCreate | PIImportMode.AllowUpdate, xmlFile);
                Log.AtInfo("Importing " + xmlFile + " into database: " + database.Name + " object count: " + objectsChanged);
                database.CheckIn();
            }
        }

        public void RenameExtendedProperty(AFDatabase database, string oldName, string newName)
        {
            RenameExtendedPropertyInner(database.ExtendedProperties, oldName, newName);
        }

        /// <summary>
        /// The value is copied under the new key, replacing any value already there, and then the
        /// old key is removed. If the old key is missing, the dictionary is left unchanged.
        /// </summary>
        private static void RenameExtendedPropertyInner(IDictionary<string, object> properties, string oldName, string newName)
        {
            if (properties.TryGetValue(oldName, out var oldValue))
            {
                properties[newName] = oldValue;
                properties.Remove(oldName);
            }
        }

        public void SetExtendedProperty(AFDatabase database, string key, object value)
        {
            SetExtendedPropertyInner(database.ExtendedProperties, key, value);
        }

        private void SetExtendedPropertyInner(IDictionary<string, object> properties, string key, object value)
        {
            properties[key] = value;
        }

        public IList<AFElementTemplate> GetTemplates(AFDatabase database)
        {
            return database.ElementTemplates;
        }

        public IList<AFCategory> GetCategories(AFDatabase database)
        {
            return database.ElementCategories;
        }

        public IList<AFEnumerationSet> GetEnumerations(AFDatabase database)
        {
            return database.EnumerationSets;
        }

        public IList<AFElement> GetElementsWithProperties(AFDatabase database, string key, IList<Guid> values,
            int maxCount)
        {
            return AFElement.FindElementsByExtendedProperty(database, key, values, maxCount).ToList()
                .ConvertAll(kvp => kvp.Value);
        }

        /// <summary>
        /// Finds elements with no template, sorted by name, and drops those whose names contain the
        /// diagnostics or system-status channel markers. An element is kept only when its path is a
        /// prefix of some valid path, so the element at a valid path and its ancestors pass.
        /// Example: element path A\B passes for valid path A\B\C, but A\B\C\D fails.
        /// </summary>
        public IList<AFElement> GetElementsNoTemplate(AFDatabase database, List<string> validPaths)
        {
            return AFElement.FindElementsByTemplate(database, null, null, false, AFSortField.Name, AFSortOrder.Ascending, int.MaxValue)
                .Where((element) =>
                {
                    return !element.Name.Contains(Channel.DiagnosticsChannelNameId) && !element.Name.Contains(Channel.SystemStatusChannelNameId);
                })
                .ToList()
                .Select(element => new { element = element, elementPath = element.GetPath() })
                .Where(a => validPaths.Any(validPath => validPath.StartsWith(a.elementPath))).Select(a => a.element).ToList();
        }
    }
}
