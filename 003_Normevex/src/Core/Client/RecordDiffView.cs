/*
 * Builds a side-by-side comparison of two records for a WPF diff view: each public value-typed or
 * string property becomes a PropertyEditor row holding both values and a highlight brush. The
 * constructor fills the header fields (Id, Name, Type, Path, Color) from whichever record exists
 * and then calls LoadProperties. LoadProperties reads both values by reflection, colours the row
 * and calls AddSelections, which picks the editor kind and the choice list. Choice lists are kept
 * in a static cache shared by every instance until ClearCache is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Normevex.Core.Client {

    [Serializable]
    public class RecordDiffView : INotifyPropertyChanged {
        /// <summary>
        /// When set, Guid-valued properties are never marked as differing.
        /// </summary>
        private readonly bool usePath;
        private readonly IEnumerable<Record> allRecords;
        private Record record1;
        private Record record2;

        /// <summary>
        /// Property names that never get a row; LoadProperties compares these case-insensitively.
        /// </summary>
        private static readonly IList<string> IgnoreProperties = new List<string>(RecordExtensions.IgnoreProperties)
                .Append("Id")
                .Append("RelativeId")
                .Append("Error")
                .Append("DesignName")
                .Append("DisplayName")
                .Append("DisplayPath");

        /// <summary>
        /// Leaves Properties null and loads nothing.
        /// </summary>
        public RecordDiffView() {
        }

        public Record Record1 {
            get { return record1; }
            set { record1 = value; }
        }

        public Record Record2 {
            get { return record2; }
            set { record2 = value; }
        }

        public bool IsDifferent { get; set; }
        public Brush Color { get; set; }

        private string id = "";
        public string Name { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }

        public bool CloneIncluded { get; set; }

        /// <summary>
        /// Only Id raises PropertyChanged; the other properties change silently.
        /// </summary>
        public string Id {
            get { return id; }
            set {
                id = value;
                Notify("Id");
            }
        }

        public ObservableCollection<PropertyEditor> Properties { get; set; }
        /// <summary>
        /// At least one record must be non-null, because LoadProperties reads its type from record1
        /// ?? record2.
        /// </summary>
        public RecordDiffView(Record record1, Record record2, bool usePath, bool useId = true, IList<string> ignoredProperties = null, IEnumerable<Record> allRecords = null) {
            IsDifferent = false;
            this.record1 = record1;
            this.record2 = record2;
            this.usePath = usePath;
            this.allRecords = allRecords;
            Color             = Brushes.AliceBlue;
            Properties        = new ObservableCollection<PropertyEditor>();
            Name              = string.Empty;
            if (ignoredProperties.IsNotNull()) {
                IgnoreProperties.Append(ignoredProperties);
            }
            if (record1 != null) {
                if (useId) {
                    Id = record1.Id.ToString();
                }
                Name = record1.DisplayName;
                Type = record1.GetType().Name;
                // If the store throws, the error is logged, an attached debugger is paused, and
                // Path stays null.
                try {
                    Path = record1.Store.GetPath(record1, null);
                } catch (Exception e) {
                    e.Log("Yo");
                    Debugger.Break();
                }
            } else if (record2 != null) {
                // This branch sets Id even when useId is false.
                Id     = record2.Id.ToString();
                Name   = record2.DisplayName;
                Type   = record2.GetType().Name;
                try {
                    Path = record2.Store.GetPath(record2, null);
                } catch (Exception e) {
                    e.Log("Yo");
                    Debugger.Break();
                }
            }
            // Two records with ids 5 and 9 give the Id "5 | 9".
            if (record1 != null && record2 != null && record2.Id != record1.Id && useId) {
                Id = record1.Id + " | " + record2.Id;
            }
            // Beige marks a record found only on the first side, Orange only on the second;
            // AliceBlue stays until LoadProperties finds a difference.
            if (record2 == null) {
                Color = Brushes.Beige;
            } else if (record1 == null) {
                Color = Brushes.Orange;
            }

            LoadProperties();
        }

        private void LoadProperties() {
            // Only value types and strings pass the filter, and rows come out sorted by property
            // name.
            foreach (var prop in (record1 ?? record2).GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => !p.PropertyType.IsClass || p.PropertyType == typeof(string)).OrderBy(x => x.Name)) {

                var viewName = "float";
                Brush color  = Brushes.AliceBlue;
                var name = string.Empty;
                object val1 = null;
                object val2 = null;


                if (IgnoreProperties.Any(s => s.ToLower().Equals(prop.Name.ToLower()))) {
                    continue;
                }

                name = prop.Name;

                try {

                    // A getter that throws leaves the value null, so it then takes part in the
                    // comparison as null.
                    if (record1.IsNotNull()) {
                        val1 = prop.GetValue(record1, null);
                    }

                } catch {
                }

                try {
                    if (record2.IsNotNull()) {
                        val2 = prop.GetValue(record2, null);

                    }
                } catch {
                }

                // Collections are skipped, but only val1 is checked, and strings are excluded from
                // the skip.
                if ((val1 is IEnumerable) && !(val1 is String)) {
                    continue;
                } else {
                    if (val1 == null && val2 == null) {
                        color = Brushes.AliceBlue;
                    } else if (val1 != null && (val1.Equals(val2) || val1 is Record || val1 is Guid && usePath)) {
                        color = Brushes.AliceBlue;
                    } else {
                        color = Brushes.Red;
                        if (record2 != null && record1 != null) {
                            // The view itself turns Red only when both records exist, so one-sided
                            // views keep their Beige or Orange.
                            Color = color;
                        }
                        IsDifferent = true;
                    }
                    // Formatting happens after the comparison, so it never affects the colour.
                    val1 = GetFormattedValue(val1);
                    val2 = GetFormattedValue(val2);

                    IList<Tuple<string, object>> availableItems = null;
                    AddSelections(prop, ref viewName, ref name, ref val1, ref val2, ref availableItems);
                    Properties.Add(new PropertyEditor(color, name, val1, val2, record1, record2, availableItems) {ViewName = viewName});

                }
            }
        }


        /// <summary>
        /// Entries are built once per prefix and type passed to Check and are never rebuilt until
        /// ClearCache.
        /// </summary>
        private static readonly Cache<List<Tuple<string, object>>, string, Type> CachedAvailableItems = new Cache<List<Tuple<string, object>>, string, Type>((id, name) => {
            return $"{id?.ToString()}{name}";
        }, int.MaxValue, true);
        private static readonly List<Tuple<string, object>> Bools = new List<Tuple<string, object>> { Tuple.Create<string, object>("True", true), Tuple.Create<string, object>("False", false) };

        public static void ClearCache() {
            CachedAvailableItems.Clear();
        }

        /// <summary>
        /// Sets the editor kind and the choice list for one property; the record branch also
        /// replaces both values and the row name.
        /// </summary>
        private void AddSelections(PropertyInfo prop, ref string viewName, ref string name, ref object val1, ref object val2, ref IList<Tuple<string, object>> availableItems) {
            if (prop.HasAttribute(typeof(ValueAttribute)) && prop.PropertyType.IsSubclassOf(typeof(Record))) {
                // record selection
                try {
                    viewName       = "Record";
                    // The list comes from the Templates store, queried with a fresh instance of
                    // the property's type, as display name and record pairs.
                    availableItems = CachedAvailableItems.Check("", prop.PropertyType, type => {
                        return All.AllStores[Interfaces.Stores.Templates].All((Record) Activator.CreateInstance(type)).Select(r => Tuple.Create<string, object>(r.DisplayName, r)).ToList();
                    });

                    var val = prop.GetAttribute<ValueAttribute>();

                    try {
                        if (record1.IsNotNull()) {
                            // Each value becomes the Guid stored under the attribute's name; a
                            // failure only logs and keeps the reflected value.
                            val1 = record1.Value<Guid>(val.Name);
                        }
                    } catch (Exception e) {
                        e.Log("r1 value failed");
                    }
                    try {

                        if (record2.IsNotNull()) {
                            val2 = record2.Value<Guid>(val.Name);
                        }
                    } catch (Exception e) {
                        e.Log("r2 value failed");
                    }

                    // The row is labelled with the attribute's name instead of the property name.
                    name = val.Name;
                } catch (Exception e) {
                    e.Log($"Unable to get property editor available items for {name}");
                }
            } else if (prop.PropertyType == typeof(bool)) {
                viewName       = "Combo";
                // A shared static list, so callers must not modify it.
                availableItems = Bools;
            } else if (prop.PropertyType.IsSubclassOf(typeof(Enum))) {
                viewName       = "Combo";
                // Enum choices come from Enumeration.BuildResultUntranslated, so their labels are
                // untranslated.
                availableItems = CachedAvailableItems.Check("enum", prop.PropertyType, id => Enumeration.BuildResultUntranslated(prop.PropertyType).Select(e => new Tuple<string, object>(e.Item1, e.Item2)).ToList());
            } else if (prop.PropertyType == typeof(Guid) && record1 != null && allRecords != null) {
                // Guid choices are offered only when record1 and allRecords are both present.
                LoadGuidOptions(prop, out viewName, out availableItems);
            }
        }

        /// <summary>
        /// Returns choice lists whose values are Ids; viewName is always "Id".
        /// </summary>
        private void LoadGuidOptions(PropertyInfo prop, out string viewName, out IList<Tuple<string, object>> availableItems) {
            if (prop.HasAttribute(typeof(ForeignKeyAttribute))) {
                // record selection
                var keys       = prop.GetAttribute<ForeignKeyAttribute>();
                // Foreign-key choices pair each available item's display name with its Id.
                availableItems = CachedAvailableItems.Check("", keys.ForeignType, type => {
                    return (keys.GetAvailableItems(null).Select(r => Tuple.Create<string, object>(r.DisplayName, r.Id))).ToList();
                });
            } else if (prop.HasAttribute(typeof(OptionsAttribute))) {
                var opts = prop.GetAttribute<OptionsAttribute>();
                // Options come straight from the attribute and bypass the cache.
                availableItems = opts.GetOptions();
            } else {
                // name selection
                availableItems = CachedAvailableItems.Check("Type", typeof(string), _ => {
                    // The list is built from the allRecords of the first view that fills this
                    // entry, labelled "id:type:text" and sorted by that label.
                    return allRecords.Select(r => Tuple.Create<string, object>(r.Id.ToString() + ":" + r.GetType() + ":" + r, r.Id)).OrderBy(r => r.Item1).ToList();
                });
            }
            viewName = "Id";
        }

        /// <summary>
        /// For example, new float[] {1.5f, 2f} becomes "1.5,2," with a trailing comma, using the
        /// current culture's number format.
        /// </summary>
        private object GetFormattedValue(object val) {
            if (val.IsNotNull() && val.GetType() == typeof(float[])) {
                var sb = new System.Text.StringBuilder();
                foreach (float x in (float[])val) {
                    sb.Append(x.ToString());
                    sb.Append(",");
                }
                val = sb.ToString();
            }
            return val;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Notify(string name) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

}
