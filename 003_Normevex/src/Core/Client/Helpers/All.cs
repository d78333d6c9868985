/*
 * A XAML markup extension that supplies the records of one Record subclass, read from a shared
 * store chosen from the static AllStores map. The first ProvideValue call runs Initialize, which
 * refills the records list from the store and can put a named placeholder entry first. Each call
 * then narrows the list in order: WhereClause, a method found by reflection on FilterType, a
 * string match of FilterProperty against FilterValue, and finally ItemsConverter. Setting
 * DefaultStore moves the NewDatabase handler, and with UpdateOnChange also the Added handler, to
 * the new store, and both events rerun Initialize.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Client.Helpers
{
    public class All : MarkupExtension
    {
        [NonSerialized] private readonly BindingList<Record> records = new BindingList<Record>();

        [NonSerialized] private Stores defaultStore = Stores.Templates;
        /// <summary>
        /// Set only after Initialize succeeds, so a failed load is retried on the next
        /// ProvideValue; volatile because Initialize can also run from the dispatcher after
        /// OnNewDatabase.
        /// </summary>
        [NonSerialized] private volatile Boolean isLoaded;

        /// <summary>
        /// Created together with filterMethod on the first type filter and then reused; the null
        /// check looks only at filterObject, so changing FilterType or FilterMethod afterwards has
        /// no effect.
        /// </summary>
        [NonSerialized] private object filterObject;

        [NonSerialized] private MethodInfo filterMethod;

        /// <summary>
        /// Static and shared by every instance; Initialize and the DefaultStore setter index it by
        /// store key and log any lookup failure.
        /// </summary>
        public static Dictionary<Stores, IStore> AllStores { get; set; }

        [field: NonSerialized]
        public String ItemsConverterParameter { get; set; } = String.Empty;

        public Type Type { get; set; }
        public Type FilterType { get; set; }
        public String FilterMethod { get; set; }

        public Boolean UpdateOnChange { get; set; }

        [field: NonSerialized]
        public String FilterProperty { get; set; } = String.Empty;

        [field: NonSerialized]
        public String FilterValue { get; set; } = String.Empty;

        public All()
        {
        }

        /// <summary>
        /// Rejects any type that is not a subclass of Record. It sets the field, not the property,
        /// so no store events are subscribed until DefaultStore is assigned.
        /// </summary>
        public All(Type recordType) : this()
        {
            Type = recordType;

            recordType.IsSubclassOf(typeof(Record)).Not().Throws<InvalidOperationException>(
                "Only record types are supported for All markup extension");

            defaultStore = Stores.Templates;
        }

        /// <summary>
        /// An IValueConverter, held as object so the store map above also loads where WPF is absent.
        /// </summary>
        [field: NonSerialized]
        public object ItemsConverter { get; set; }

        /// <summary>
        /// Handlers leave the old store before joining the new one, so the instance listens to one
        /// store at a time. UpdateOnChange must already be true when this runs for Added to be
        /// wired. A failing lookup is logged and ends the swap at that step.
        /// </summary>
        public Stores DefaultStore
        {
            get { return defaultStore; }
            set
            {
                try
                {
                    AllStores[defaultStore].NewDatabase -= OnNewDatabase;
                    if (UpdateOnChange)
                    {
                        AllStores[defaultStore].Added -= All_Added;
                    }

                    defaultStore = value;
                    AllStores[defaultStore].NewDatabase += OnNewDatabase;
                    if (UpdateOnChange)
                    {
                        AllStores[defaultStore].Added += All_Added;
                    }
                }
                catch (Exception e)
                {
                    e.Log("All, Failed to set default store");
                }
            }
        }

        private void All_Added(IEnumerable<Record> obj)
        {
            // Reloads only when an added record's exact type equals Type; instances of subclasses
            // of Type do not count.
            if (obj.Any(r => r.GetType() == Type))
                Initialize();
        }

        [field: NonSerialized]
        public Func<Record, object, Boolean> WhereClause { get; set; }

        public String DefaultSelection { get; set; }

        /// <summary>
        /// serviceProvider is not used. An exception in any filter or in the converter makes the
        /// result an empty list, and a converter result that is not an IEnumerable&lt;Record&gt;
        /// comes back as null through the as cast.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (isLoaded == false)
                Initialize();

            IEnumerable<Record> recList = records;
            try
            {

                if (WhereClause.IsNotNull())
                    recList = records.Where(record => WhereClause(record, null)).ToList();

                if (ItemsConverter.IsNotNull())
                {
                    recList = FilterRecordsByProperty(FilterRecordsByType(recList));
                    recList = ((System.Windows.Data.IValueConverter)ItemsConverter).Convert(recList, null, ItemsConverterParameter, null) as IEnumerable<Record>;
                }
                else
                {
                    recList = FilterRecordsByProperty(FilterRecordsByType(recList));
                }
            }
            catch
            {
                recList = new List<Record>();
            }
			
            return recList;
        }

        /// <summary>
        /// Passes a null provider, so the type and property filters run a second time on the
        /// already filtered result.
        /// </summary>
        public IEnumerable<Record> Get() {

            return FilterRecordsByProperty(FilterRecordsByType((IEnumerable<Record>)ProvideValue(null)));
        }

        /// <summary>
        /// FilterType needs a public parameterless constructor, and FilterMethod must name a public
        /// method taking the record sequence and returning a BindingList&lt;Record&gt;. On any
        /// failure the error is logged and the input is returned unfiltered.
        /// </summary>
        private IEnumerable<Record> FilterRecordsByType(IEnumerable<Record> records) {

            IEnumerable<Record> recList = records;
            if (FilterMethod.IsNotNullOrEmpty()) {
                try {

                    if (filterObject.IsNull()) {
                        filterObject = Activator.CreateInstance(FilterType);
                        this.filterMethod = FilterType.GetMethod(FilterMethod);
                    }

                    recList = (BindingList<Record>)filterMethod.Invoke(filterObject, new[] { records });
                }
                catch(Exception ex){
                    ex.Log("Filter Records failed for type: ".AppendAfter(FilterType.ToString()));
                    
                }
            }
            return recList;
        }

        private void OnNewDatabase()
        {
            // Hands Initialize to UI.Update at Normal dispatcher priority, so the bound list is
            // refilled through the dispatcher.
            System.Threading.Tasks.Task.Factory.StartAction(() => {
                UI.Update(Initialize, "", System.Windows.Threading.DispatcherPriority.Normal);
            });
        }

        private void Initialize()
        {
            try
            {
                // A blank instance of Type tells the store which records to return, so Type needs
                // a parameterless constructor.
                IEnumerable<Record> all = AllStores[DefaultStore].All((Record)Activator.CreateInstance(Type));
                
                records.Clear();
                records.Append(all);

                // Example: three stored records and DefaultSelection "None" give four entries, the
                // first a placeholder named "None" with Id Guid.Empty.
                if (DefaultSelection.IsNotNull() && DefaultSelection != String.Empty)
                    records.Insert(0, new TestRecordObject { Id = Guid.Empty, Name = DefaultSelection });

                Log.AtDebug("All, Init" + Type.Name + ", " + records.Count().ToString());
                isLoaded = true;
            }
            catch (Exception e)
            {
                e.Log("UI All failed".AppendBefore("All.cs "));
            }
        }

        /// <summary>
        /// An empty FilterValue turns the filter off and copies every record into a new list. A
        /// missing property only skips that record, but any other exception reaches ProvideValue's
        /// catch.
        /// </summary>
        private IEnumerable<Record> FilterRecordsByProperty(IEnumerable<Record> records)
        {
            var returnRecords = new List<Record>();
            if (FilterValue.Equals(String.Empty).Not())
            {
                foreach (var rec in records)
                {
                    try
                    {
                        // Values are compared as strings, so the match depends on the property's
                        // ToString output; a record whose property value is null does not match.
                        if (String.Equals(rec.GetProperty(FilterProperty)?.ToString(), FilterValue))
                        {
                            returnRecords.Add(rec);
                        }
                    }
                    catch (ArgumentException)
                    {
                        Log.AtDebug("Will not add record to list of filtered types in All MarkupExtension.");
                        Log.AtDebug("Property ".AppendAfter(FilterProperty).AppendAfter(" does not exist on record of type ").AppendAfter(rec.GetType().ToString()));
                    }
                }
            }
            else
            {
                records.Each(m => returnRecords.Add(m));
            }
            return returnRecords;
        }
    }
}
