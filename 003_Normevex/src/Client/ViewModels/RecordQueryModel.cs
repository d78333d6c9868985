namespace Normevex.Client.ViewModels
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Setpoint.Core.Domain;
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Model.Meta;
    using Microsoft.Win32;
    using MachineInput = Setpoint.Core.Domain.MachineInput;
    using Machine = Setpoint.Core.Domain.Machine;

    /// <summary>
    /// ViewModel used for querying Record types from two stores and showing the Difference between them and providing a view for entering new Record types.
    /// </summary>
    /// <seealso cref="Normevex.Core.Client.ViewModel" />
    public class RecordQueryModel : ViewModel
    {
        /// <summary>
        /// The pending graph record changes
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Record> currentGraphRecordChanges = new ConcurrentDictionary<Guid, Record>();

        /// <summary>
        /// The stores
        /// </summary>
        private readonly IEnumerable<IStore> stores;

        /// <summary>
        /// The load data task
        /// </summary>
        private readonly ResetTask loadDataTask;

        /// <summary>
        /// The save graph changes task
        /// </summary>
        private readonly ResetTask saveGraphChangesTask;

        /// <summary>
        /// The search parameters
        /// </summary>
        public ObservableCollection<string> SearchParameters;

        /// <summary>
        /// The property 'search'
        /// </summary>
        private string search = string.Empty;

        /// <summary>
        /// The property 'ignored properties'
        /// </summary>
        private string ignoredProperties = string.Empty;

        /// <summary>
        /// The property 'selected store'
        /// </summary>
        private string selectedStore = string.Empty;

        /// <summary>
        /// The property 'selected record'
        /// </summary>
        private string selectedRecord = string.Empty;

        /// <summary>
        /// The property 'selected records'
        /// </summary>
        private List<string> selectedRecords = new List<string>();

        /// <summary>
        /// The property 'selected store2'
        /// </summary>
        private string selectedStore2 = string.Empty;

        /// <summary>
        /// The property 'selected record2'
        /// </summary>
        private string selectedRecord2 = string.Empty;

        /// <summary>
        /// The property 'selected backup'
        /// </summary>
        private string selectedRecordBackup = string.Empty;

        /// <summary>
        /// The record paths of the first and the second store.
        /// </summary>
        private Dictionary<Record, string> path1 = new Dictionary<Record, string>();
        private Dictionary<string, Record> path2 = new Dictionary<string, Record>();

        /// <summary>
        /// The property 'show difference'
        /// </summary>
        private bool showDifference;

        /// <summary>
        /// The property 'compare stores'
        /// </summary>
        private bool compareStores;

        /// <summary>
        /// The property 'show lists'
        /// </summary>
        private bool showLists;

        /// <summary>
        /// The property 'use path'
        /// </summary>
        private bool usePath;

        /// <summary>
        /// The property 'save as met file type'
        /// </summary>
        private MetFileType saveAsMetFileType;

        /// <summary>
        /// The property 'content'
        /// </summary>
        private object content;

        /// <summary>
        /// The copy buffer
        /// </summary>
        private List<Record> copyBuffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="RecordQueryModel" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="stores">The stores.</param>
        public RecordQueryModel(string name, IEnumerable<IStore> stores)
        {
            NameId = name;
            this.stores = stores;
            this.RecordViews = new ObservableCollection<RecordDiffView>();
            this.Records = new ObservableCollection<string>();
            this.HelperRecords = new ObservableCollection<RecordQueryHelper>();
            this.SearchParameters = new ObservableCollection<string>();
            this.Graph = new ObservableCollection<Record>();

            // Build all records
            this.Records.Add("All");
            // The list is "All", then every record type name in order, then an empty entry that
            // acts as the reset option in LoadDataImplementation.
            Normevex.Core.Client.Helpers.AllRecords.All
              .OrderBy(r => r.GetType().Name)
              .Each(r => this.Records.Add(r.GetType().Name));
            this.Records.Add(string.Empty);

            foreach (var record in this.Records)
            {
                    this.HelperRecords.Add(new RecordQueryHelper(record));
            }

            // Populate Stores
            this.Stores = new ObservableCollection<string>(from s in stores select s.StoreType.Name() into str orderby str select str);

            this.PropertyChanged += this.OnPropertyChanged;
            this.Open = new DelegateCommand<string>(s => true, this.ExecuteOpen);
            this.Merge = new DelegateCommand<string>(s => true, this.ExecuteMerge);

            this.Delete = new DelegateCommand<RecordDiffView>(
                s => true,
                this.OnDelete);

            this.DeleteAll = new DelegateCommand<string>(
              s => true,
              this.OnDeleteAll);
            this.Copy = new DelegateCommand<RecordDiffView>(
                s => true,
                this.OnCopySubGraph);

            this.Paste = new DelegateCommand<RecordDiffView>(
                s => true,
                this.OnPasteCopyBuffer);

            this.Add = new DelegateCommand<string>(
                s => true,
                this.OnAdd);

            this.SetGraph = new DelegateCommand<RecordDiffView>(
                s => true,
                this.OnSetGraph);

            this.CloneSubGraph = new DelegateCommand<RecordDiffView>(
              s => true,
              this.OnCloneSelectedSubGraph);

            this.IncludeCloneSubgraph = new DelegateCommand<RecordDiffView>(
              s => true,
              this.OnIncludeCloneSubgraphChanged);

            this.Save = new SaveCommand
                        {
                            UseFileNameDateTime = false
                        };

            this.loadDataTask = new ResetTask(LoadData);
            // A null first argument plus a callback is the form used for the throttled graph save,
            // unlike the load task.
            this.saveGraphChangesTask = new ResetTask(null, ThrottledGraphOnChanged);

            // Set Defaults
            this.SelectedRecord = "Module";
            // Setting the defaults after the tasks exist lets the PropertyChanged handler start a
            // load with the Edit and Online stores.
            this.SelectedStore = "Edit";
            this.SelectedStore2 = "Online";
            this.SaveAsMetFileType = MetFileType.Any;
        }

        #region Command Handlers

        /// <summary>
        /// Called when [include clone subgraph].
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void OnIncludeCloneSubgraphChanged(RecordDiffView parameter)
        {
            var subGraphBranch = this.Store1.RetrieveBranch(parameter.Record1);
            // Marks every graph view whose first record is in the chosen branch with the same
            // CloneIncluded flag; the branch is read from the first store.
            foreach (var branchItem in subGraphBranch)
            {
                foreach (var record in this.Graph)
                {
                    var container = record as ObjectContainer;
                    if (container != null)
                    {
                        var diff = container.Child as RecordDiffView;
                        if (diff != null && diff.Record1.Id == branchItem.Id)
                        {
                            diff.CloneIncluded = parameter.CloneIncluded;
                            diff.Notify("CloneIncluded");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when [clone selected sub graph].
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void OnCloneSelectedSubGraph(RecordDiffView parameter)
        {
            // The buffer is reused, so the previous copy is discarded even when the parameter is
            // null.
            this.copyBuffer.IsNull().If(() => this.copyBuffer = new List<Record>());
            this.copyBuffer.Clear();
            if (parameter == null)
            {
                return;
            }

            foreach (var record in this.Graph)
            {
                var container = record as ObjectContainer;
                if (container.IsNotNull())
                {
                    var diff = container.Child as RecordDiffView;
                    if (diff.IsNotNull() && diff.CloneIncluded)
                    {
                        // Both the record and its diagram container go into the buffer, so the
                        // pasted clone keeps its layout entry.
                        this.copyBuffer.Add(diff.Record1);
                        this.copyBuffer.Add(container);
                    }
                }
            }

            // Pasting reassigns Ids on a clone, so the originals stay untouched in the store.
            this.OnPasteCopyBuffer(null);
        }

        /// <summary>
        /// Called when [set graph].
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void OnSetGraph(RecordDiffView parameter)
        {
            // Views made only from the second store have no first record, and no graph can be
            // built for them.
            if (parameter.Record1 == null)
            {
                return;
            }

            var branch = this.Store1.RetrieveBranch(parameter.Record1);
            var savedObjectContainers = this.Store1.All(new ObjectContainer()).ToList();

            UI.Update(
                () =>
                {
                    // Handlers are detached from the old graph before it is replaced, so edits to
                    // discarded records no longer queue saves.
                    this.Graph.Each(this.DetachGraphChangeNotification);
                    // The containers are cloned before being passed in so the originals keep their
                    // saved X/Y, which are copied back below.
                    var graph = this.CreateBranchRecords(branch, savedObjectContainers.Clone(false).ToList());
                    // Reused containers and duplicate branch entries can repeat an Id; only the
                    // first record with each Id is kept.
                    graph = graph.DistinctBy(r => r.Id).ToList();
                    this.Graph.Clear();
                    this.Graph.Append(graph);
                    graph.Each(this.AttachGraphChangeNotification);
                    // Positions are restored after the change handlers are attached; the NotifyAll
                    // calls therefore queue these containers for a throttled save.
                    foreach (var saved in savedObjectContainers)
                    {
                        var container = graph.FirstOrDefault(item => item.Id == saved.Id) as ObjectContainer;
                        if (container.IsNotNull())
                        {
                            container.X = saved.X;
                            container.Y = saved.Y;
                            container.NotifyAll();
                        }
                    }
                });
        }

        /// <summary>
        /// Called when [add].
        /// </summary>
        /// <param name="add">The add.</param>
        private void OnAdd(string add)
        {
            // Uses the backup because SelectedRecord is set to null after every load.
            var record = Normevex.Core.Client.Helpers.AllRecords.All.FirstOrDefault(r => r.GetType().Name == this.SelectedRecordBackup);
            if (record != null)
            {
                var clone = record.Clone<Record>();
                // A fresh Id keeps the clone distinct from the template and from earlier
                // additions.
                clone.Id = Guid.NewGuid();
                this.Store1.Add(clone);
                this.loadDataTask.Set();
            }
        }

        /// <summary>
        /// Called when a property of the view model, a record view or a property editor changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs" /> instance containing the event data.</param>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var editor = sender as PropertyEditor;
            if (editor != null)
            {
                // Editor changes are flushed first so the record holds the new value before it is
                // written to the store that the Value1/Value2 name identifies.
                editor.Flush(e.PropertyName);
                if (e.PropertyName == "Value1")
                {
                    this.Store1.Update(editor.Record1);
                    return;
                }

                if (e.PropertyName == "Value2")
                {
                    this.Store2.Update(editor.Record2);
                }

                return;
            }

            if (e.PropertyName == "Id")
            {
                var diff = sender as RecordDiffView;
                if (diff != null)
                {
                    // Changing a record's Id is done as delete-then-add inside a transaction,
                    // because the store keys records by Id; the record is removed under its old Id
                    // before the new Id is assigned. Guid.Parse throws if the edited text is not a
                    // valid Guid.
                    var id = Guid.Parse(diff.Id);
                    this.Store1.Transaction(
                        s =>
                        {
                            // Delete must run before the Id is reassigned, otherwise it would
                            // target the new Id and leave the old entry in place.
                            this.Store1.Delete(diff.Record1);
                            diff.Record1.Id = id;
                            this.Store1.Add(diff.Record1);
                        });
                    this.loadDataTask.Set();
                    return;
                }
            }

            // NotifyPropertyChangedEventArgs are skipped so programmatic notifications do not
            // trigger a reload; only the listed user-facing properties restart loading.
            if (!(e is NotifyPropertyChangedEventArgs))
            {
                if (e.PropertyName == "UsePath" ||
                    e.PropertyName == "Search" ||
                    e.PropertyName == "ShowDifference" ||
                    e.PropertyName == "SelectedRecord" ||
                    e.PropertyName == "SelectedStore2" ||
                    e.PropertyName == "SelectedStore" ||
                    e.PropertyName == "IgnoredProperties")
                {
                    this.loadDataTask.Set();
                }
            }
        }

        #endregion

        #region Bindable Properties

        /// <summary>
        /// Gets or sets the helper records.
        /// </summary>
        /// <value>
        /// The helper records.
        /// </value>
        public ObservableCollection<RecordQueryHelper> HelperRecords { get; set; }

        /// <summary>
        /// Gets or sets the search.
        /// </summary>
        /// <value>
        /// The search.
        /// </value>
        public string Search
        {
            get
            {
                return this.search;
            }

            set
            {
                this.Set(ref this.search, value);
                this.ParseSearchString();
            }
        }

        /// <summary>
        /// Gets or sets the ignored properties.
        /// </summary>
        /// <value>
        /// The ignored properties.
        /// </value>
        public string IgnoredProperties
        {
            get
            {
                return this.ignoredProperties;
            }

            set
            {
                this.Set(ref this.ignoredProperties, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show difference].
        /// </summary>
        /// <value>
        /// <c>true</c> if [show difference]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowDifference
        {
            get
            {
                return this.showDifference;
            }

            set
            {
                this.Set(ref this.showDifference, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [compare stores].
        /// </summary>
        /// <value>
        /// <c>true</c> if [compare stores]; otherwise, <c>false</c>.
        /// </value>
        public bool CompareStores
        {
            get
            {
                return this.compareStores;
            }

            set
            {
                this.Set(ref this.compareStores, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show lists].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show lists]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowLists
        {
            get
            {
                return this.showLists;
            }
            set
            {
                this.Set(ref this.showLists, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use path].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use path]; otherwise, <c>false</c>.
        /// </value>
        public bool UsePath
        {
            get
            {
                return this.usePath;
            }
            set
            {
                this.Set(ref this.usePath, value);
            }
        }

        /// <summary>
        /// Gets or sets the stores.
        /// </summary>
        /// <value>
        /// The stores.
        /// </value>
        public ObservableCollection<string> Stores { get; set; }

        /// <summary>
        /// Gets or sets the selected store.
        /// </summary>
        /// <value>
        /// The selected store.
        /// </value>
        public string SelectedStore
        {
            get
            {
                return this.selectedStore;
            }
            set
            {
                Set(ref this.selectedStore, value);
                // Save is null during construction until it is assigned, so this guard skips the
                // early calls.
                if (this.Save != null)
                {
                    this.Save.Store = this.Store1;
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected record.
        /// </summary>
        /// <value>
        /// The selected record.
        /// </value>
        public string SelectedRecord
        {
            get
            {
                return this.selectedRecord;
            }
            set
            {
                // Null is stored without notification and without touching the backup, which
                // remains the type OnAdd creates.
                if (value != null)
                {
                    Set(ref this.selectedRecord, value);
                    this.SelectedRecordBackup = value;
                }
                else
                {
                    this.selectedRecord = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected records.
        /// </summary>
        /// <value>
        /// The selected records.
        /// </value>
        public List<string> SelectedRecords
        {
            get
            {
                return this.selectedRecords;
            }

            set
            {
                this.Set(ref this.selectedRecords, value);
            }
        }

        /// <summary>
        /// Gets or sets the save type.
        /// </summary>
        /// <value>
        /// The save type.
        /// </value>
        [UsedImplicitly]
        public int SaveAsMetFileTypeId
        {
            get
            {
                return (int)this.SaveAsMetFileType;
            }

            set
            {
                this.SaveAsMetFileType = (MetFileType)value;
            }
        }

        /// <summary>
        /// Gets or sets the type of the save as met file.
        /// </summary>
        /// <value>
        /// The type of the save as met file.
        /// </value>
        public MetFileType SaveAsMetFileType
        {
            get
            {
                return this.saveAsMetFileType;
            }

            set
            {
                Set(ref this.saveAsMetFileType, value);
                if (this.Save != null)
                {
                    this.Save.FileType = saveAsMetFileType;
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected store2.
        /// </summary>
        /// <value>
        /// The selected store2.
        /// </value>
        public string SelectedStore2
        {
            get
            {
                return this.selectedStore2;
            }
            set
            {
                this.Set(ref this.selectedStore2, value);
            }
        }

        /// <summary>
        /// Gets or sets the selected record2.
        /// </summary>
        /// <value>
        /// The selected record2.
        /// </value>
        public string SelectedRecord2
        {
            get
            {
                return this.selectedRecord2;
            }
            set
            {
                this.Set(ref this.selectedRecord2, value);
            }
        }

        /// <summary>
        /// Gets or sets the selected record backup.
        /// </summary>
        /// <value>
        /// The selected record backup.
        /// </value>
        public string SelectedRecordBackup
        {
            get
            {
                return this.selectedRecordBackup;
            }
            set
            {
                this.Set(ref this.selectedRecordBackup, value);
            }
        }

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>
        /// The content.
        /// </value>
        public object Content
        {
          get
          {
            return this.content;
          }
          set
          {
            this.Set(ref this.content, value);
          }
        }

        /// <summary>
        /// Gets or sets the records.
        /// </summary>
        /// <value>
        /// The records.
        /// </value>
        public ObservableCollection<string> Records { get; set; }

        /// <summary>
        /// Gets or sets the record views.
        /// </summary>
    /// <value>
    /// The record views.
    /// </value>
    public ObservableCollection<RecordDiffView> RecordViews { get; set; }

        /// <summary>
        /// Gets or sets the graph records.
        /// </summary>
        /// <value>
        /// The graph records.
        /// </value>
        public ObservableCollection<Record> Graph { get; set; }
        #endregion

        #region Commands

        /// <summary>
        /// Gets or sets the open.
        /// </summary>
        /// <value>
        /// The open.
        /// </value>
        public ICommand Open { get; set; }

        /// <summary>
        /// Gets or sets the merge.
        /// </summary>
        /// <value>
        /// The merge.
        /// </value>
        public ICommand Merge { get; set; }

        /// <summary>
        /// Gets or sets the save.
        /// </summary>
        /// <value>
        /// The save.
        /// </value>
        public SaveCommand Save { get; set; }

        /// <summary>
        /// Gets or sets the delete.
        /// </summary>
        /// <value>
        /// The delete.
        /// </value>
        public ICommand Delete { get; set; }

        /// <summary>
        /// Gets or sets the delete all.
        /// </summary>
        /// <value>
        /// The delete all.
        /// </value>
        public ICommand DeleteAll { get; set; }

        /// <summary>
        /// Gets or sets the copy.
        /// </summary>
        /// <value>
        /// The copy.
        /// </value>
        public ICommand Copy { get; set; }

        /// <summary>
        /// Gets or sets the paste.
        /// </summary>
        /// <value>
        /// The paste.
        /// </value>
        public ICommand Paste { get; set; }

        /// <summary>
        /// Gets or sets the add.
        /// </summary>
        /// <value>
        /// The add.
        /// </value>
        public ICommand Add { get; set; }

        /// <summary>
        /// Gets or sets the set graph.
        /// </summary>
        /// <value>
        /// The set graph.
        /// </value>
        public ICommand SetGraph { get; set; }

        /// <summary>
        /// Gets or sets the clone sub graph command.
        /// </summary>
        /// <value>
        /// The clone sub graph command.
        /// </value>
        public ICommand CloneSubGraph { get; set; }

        /// <summary>
        /// Gets or sets the include clone subgraph.
        /// </summary>
        /// <value>
        /// The include clone subgraph.
        /// </value>
        public ICommand IncludeCloneSubgraph { get; set; }
    #endregion

    /// <summary>
    /// The record types that are supported in the edit store
    /// </summary>
    public static List<Record> SupportedEditRecordTypes = new List<Record>
                                                             {
                                                                 new Channel(),
                                                                 new Transducer(),
                                                                 new Measurement(),
                                                                 new Tag(),
                                                                 new Relationship(),
                                                                 new SetPoint(),
                                                                 new Module(),
                                                                 new TestRecordObject(),
                                                                 new Relay(),
                                                                 new OperatorBlock(),
                                                                 new InputBlock(),
                                                                 new TagOrder(),
                                                                 new GroupLine(),
                                                                 new AnalogOutput(),
                                                                 new PhaseTrigger(),
                                                                 new BandPass(),
                                                                 new Speed(),
                                                                 new ProcessVariable(),
                                                                 new PlaceHolder(),
                                                                 new NX(),
                                                                 new SystemRecord(),
                                                                 new WindowSpan(),
                                                                 new RecipThrow(),
                                                                 new Position(),
                                                                 new TrackingFilter(),
                                                                 new Waveform(),
                                                                 new ModbusRegister(),
                                                                 new Bearing(),
                                                                 new TestRun(),
                                                                 new RecipCylinder(),
                                                                 new Contact(),
                                                                 new RollingElementBearing(),
                                                                 new HydroAsset(),
                                                                 new HydroChannel(),
                                                                 new ScaleType(),
                                                                 new Machine(),
                                                                 new MachineInput(),
                                                                 new MachineState(),
                                                                 new StateDefinition(),
                                                                 new StateDefinitionLine(),
                                                                 new SharedOrInput(),
                                                                 new SharedOrOutput(),
                                                                 new SegmentBlock(),
                                                                 new GroupLineNameAssociation(),
                                                                 new SegmentRange()
                                                             };

    /// <summary>
    /// The record types that are supported as real record types
    /// </summary>
    public static List<Record> SupportedTestStoreRecordTypes = new List<Record>
                                                                       {
                                                                           new TestRecordObject(),
                                                                           new ModuleInformation(),
                                                                           new Normevex.Core.Domain.Service.RackCollectionConfiguration(),
                                                                           new Normevex.Core.Domain.Service.RackJobConfiguration(),
                                                                           new Normevex.Core.Domain.CMS.AdapterDatabase(),
                                                                           new Normevex.Core.Domain.Service.PIConfiguration(),
                                                                           new EventView(),
                                                                           new Data(),
                                                                           new Normevex.Core.CommunicationDevice.Device()
                                                                       };

    /// <summary>
    /// Gets the store1.
    /// </summary>
    /// <value>
    /// The store1.
    /// </value>
    private IStore Store1
    {
        // The store is looked up by name on each access, so changing SelectedStore switches the
        // store all operations use; it is null when no store has that name.
        get { return this.stores.FirstOrDefault(s => s.StoreType.Name() == this.SelectedStore); }
    }

    /// <summary>
    /// Gets the store2.
    /// </summary>
    /// <value>
    /// The store2.
    /// </value>
    private IStore Store2
    {
        get { return this.stores.FirstOrDefault(s => s.StoreType.Name() == this.SelectedStore2); }
    }

    /// <summary>
    /// Throttleds the on changed.
    /// </summary>
    private void ThrottledGraphOnChanged()
    {
        // Runs from the throttled save task, so several graph edits made in quick succession are
        // written to the first store in one UpdateMany call rather than one update per property
        // change.
        var modified = this.currentGraphRecordChanges.Values.Where(rec => rec.IsNotNull()).ToList();
        if (modified.Any())
        {
            // Entries are nulled instead of removed so the key set stays stable while
            // OnGraphChange may be writing concurrently; only entries still holding the taken
            // record are nulled, and the null filter above skips records already taken for saving.
            modified.Each(rec => this.currentGraphRecordChanges.TryUpdate(rec.Id, null, rec));
            this.Store1.UpdateMany(modified);
        }
    }

        /// <summary>
        /// Loads the data.
        /// </summary>
        protected override void LoadData()
        {
            Log.It("Loading record data", LoadDataImplementation);
        }

        /// <summary>
        /// Loads the data implementation.
        /// </summary>
        private void LoadDataImplementation()
        {
            if (UI.Notifier.IsNotNull())
            {
                UI.Notifier.Notify = "Loading records...";
            }

            RecordDiffView.ClearCache();

            this.ClearExistingRecords();

            var store1 = this.Store1;
            var store2 = this.Store2;

            if (store1 == null || store2 == null)
            {
                return;
            }

            var allRecords = store1.Retrieve().ToObjects().ToList();
            // An empty Record is appended so the "All" view and the diff views have a default
            // instance to compare against.
            allRecords.Add(new Record());

            // Selecting the empty entry (the last item in Records) acts as a reset: no views are
            // added and every selected helper is cleared.
            if (!HelperRecords.Where(r => r.Name == string.Empty && r.RecordIsSelected).Any())
            {
                if (this.HelperRecords.Where(r => r.Name == "All" && r.RecordIsSelected).Any())
                {
                    this.AddViewForRecordType("All", allRecords);
                }
                else
                {
                    //Add only the items which have been selected.
                    foreach (var record in this.HelperRecords.Where(r => r.RecordIsSelected))
                    {
                        Log.AtDebug(record.Name + " is selected");
                        this.AddViewForRecordType(record.Name, allRecords);
                    }
                }
            }
            else
            {
                ResetHelperRecords();
            }
    
            // Change handlers are attached only after all views are added; ClearExistingRecords
            // detaches them before the next load, so each view is subscribed once.
            UI.Update(() => RecordViews.Each(AttachChangeNotification));

            // Setting null bypasses Set, so the reset raises no change notification and does not
            // trigger another reload, while SelectedRecordBackup keeps the last type for OnAdd.
            this.SelectedRecord = null;

            if (UI.Notifier.IsNotNull())
            {
                UI.Notifier.Notify = RecordViews.Count + " records have completed loading :-)";
            }
        }

        /// <summary>
        /// Adds the view for record type.
        /// </summary>
        /// <param name="recordType">Type of the record.</param>
        /// <param name="allRecords">All records.</param>
        private void AddViewForRecordType(string recordType, IList<Record> allRecords)
        {
            var store1 = this.Store1;
            var store2 = this.Store2;
            var foundInTwo = new List<Record>();

            // Looks up the record type.
            Record record = null;
            if (recordType != "All")
            {
                record = Normevex.Core.Client.Helpers.AllRecords.All.FirstOrDefault(r => r.GetType().Name == recordType);
            }

            // With a specific type only that type is queried from the first store; with "All" the
            // preloaded list is reused, including the empty Record appended above.
            var records1 = record != null ? store1.All(record) : allRecords;
            var records2 = BuildRecords2(store2, record);

            records1.Each(
                r =>
                {
                    r.Store = store1;
                    r.UseActiveRecord = true;
                });

            records2.Each(
                r =>
                {
                    r.Store = store2;
                    r.UseActiveRecord = true;
                });

            if (this.UsePath)
            {
                try
                {
                    // ToDictionary throws if records1 repeats a record; that case is caught below
                    // and the path maps are left as they were before the throw.
                    this.path1 = records1.ToDictionary(r => r, r => store1.GetPath(r));

                    this.path2 = new Dictionary<string, Record>();

                    records2.Each(
                        r =>
                        {
                            var key = store2.GetPath(r);
                            // When two records in the second store share a path, the later one
                            // wins and the duplicate is only logged.
                            if (this.path2.ContainsKey(key))
                            {
                                Log.AtDebug("Found duplicate " + key);
                            }

                            this.path2[key] = r;
                        });
                }
                catch (Exception ex)
                {
                    ex.Log("yo");
                }
            }

            // Matching is by path when UsePath is set and by Id otherwise. ById scans the whole of
            // records2 for every record, so it is quadratic in the record count.
            var findMatch = this.UsePath
                                 ? (Func<Record, Record>)this.ByPath
                                 : r => ById(r, records2);

            foreach (var child in records1)
            {
                try
                {
                    // Without CompareStores no partner is looked up, so every view shows only the
                    // first store's record.
                    var two = this.CompareStores ? findMatch(child) : null;
                    this.AddView(child, two, allRecords);
                    if (two != null)
                    {
                        foundInTwo.Add(two);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Yoooo");
                }
            }

            if (this.CompareStores)
            {
                // Add all store2 records which we haven't matched.
                foreach (var rec2 in records2.Where(r => foundInTwo.All(r1 => r1.Id != r.Id)))
                {
                    this.AddView(null, rec2);
                }
            }
        }
        /// <summary>
        /// Clears the selection flag on every selected helper record; called when the empty entry
        /// is selected.
        /// </summary>
        private void ResetHelperRecords()
        {
           //Reset only records which are currently selected.
          foreach (var helperRecord in this.HelperRecords.Where(r => r.RecordIsSelected))
          {
                    helperRecord.RecordIsSelected = false;
          }
        }

    /// <summary>
    /// Clears the existing records.
    /// </summary>
    private void ClearExistingRecords()
        {
            // Runs on the UI thread because RecordViews is bound to the view; handlers are
            // detached before Clear so the removed views no longer call back into this model.
            UI.Update(
                () =>
                {
                    this.RecordViews.Each(this.DetachChangeNotification);
                    try
                    {
                        this.RecordViews.Clear();
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to clear");
                        Debugger.Break();
                    }
                });
        }

        /// <summary>
        /// Creates the branch records.
        /// </summary>
        /// <param name="branch">The branch.</param>
        /// <param name="savedObjectContainers">The saved object containers.</param>
        /// <returns>
        /// A list of records 
        /// </returns>
        public List<Record> CreateBranchRecords(IEnumerable<Record> branch, List<ObjectContainer> savedObjectContainers)
        {
            var records = new List<Record>();
            var relationshipBoxLines = new List<Record>();

            foreach (Record record in branch)
            {
                // create or reuse an object container for each object.
                var objectContainer = savedObjectContainers.FirstOrDefault(item => item.ChildId == record.Id);

                if (objectContainer.IsNull())
                {
                    // No object container exists, create one.
                    var container = new ObjectContainer
                    {
                        Id = Guid.NewGuid(), 
                        ChildId = record.Id, 
                        Child = new RecordDiffView(record, null, this.UsePath)
                    };

                    records.Add(container);
                    // A new container is stored immediately, so opening the same branch again
                    // finds and reuses it.
                    this.Store1.Add(container);
                }
                else
                {
                    objectContainer.Child = new RecordDiffView(record, null, this.UsePath);
                    records.Add(objectContainer);
                }

                // Only containers created so far are visible here, so a parent-child line is drawn
                // only if the parent appears in the branch before the child.
                var containers = records.OfType<ObjectContainer>().ToList();

                GetDiagramLines(relationshipBoxLines, containers, record);
            }

            // Lines are appended after all containers, so every line endpoint refers to a
            // container already in the list.
            records.Append(relationshipBoxLines);
            return records;
        }

        /// <summary>
        /// Gets the diagram lines.
        /// </summary>
        /// <param name="relationshipBoxLines">The relationship box lines.</param>
        /// <param name="objectContainers">The object containers.</param>
        /// <param name="record">The record.</param>
        private static void GetDiagramLines(List<Record> relationshipBoxLines, List<ObjectContainer> objectContainers, Record record)
        {
            // Draw lines between parent and child objects.
            var child = record as IChild2;

            if (child != null)
            {
                var lookupIdParent = child.ParentId;
                var firstObjectParent = objectContainers.FirstOrDefault(item => item.ChildId == lookupIdParent);
                var lookupIdChild = record.Id;
                var firstObjectChild = objectContainers.FirstOrDefault(item => item.ChildId == lookupIdChild);
                if (firstObjectParent.IsNotNull() && firstObjectChild.IsNotNull())
                {
                    var parentObjectId = firstObjectParent.Id;
                    var childObjectId = firstObjectChild.Id;
                    relationshipBoxLines.Add(
                        new Relationship
                        {
                            Id = Guid.NewGuid(),
                            ParentId = parentObjectId,
                            ChildId = childObjectId,
                            UseActiveRecord = false,
                            Meta = new RelationshipType { Name = "HasChild" }
                        });
                }  
            }

            var secondaryChild = record as Relationship;
            if (secondaryChild != null)
            {
                var lookupIdParent = secondaryChild.ParentId;
                var firstObjectParent = objectContainers.FirstOrDefault(item => item.ChildId == lookupIdParent);
                var lookupIdChild = secondaryChild.Id;
                var firstObjectChild = objectContainers.FirstOrDefault(item => item.ChildId == lookupIdChild);
                if (firstObjectParent.IsNotNull() && firstObjectChild.IsNotNull())
                {
                    var parentObjectId = firstObjectParent.Id;
                    var childObjectId = firstObjectChild.Id;
                    relationshipBoxLines.Add(
                        new Relationship
                        {
                            Id = Guid.NewGuid(),
                            ParentId = parentObjectId,
                            ChildId = childObjectId,
                            UseActiveRecord = false,
                            Meta = new RelationshipType { Name = "HasChild" }
                        });
                }
            }
        }

        /// <summary>
        /// Attaches the graph change notification.
        /// </summary>
        /// <param name="record">The record.</param>
        protected void AttachGraphChangeNotification(Record record)
        {
            foreach (var item in record.GetItems())
            {
                item.PropertyChanged += this.OnGraphChange;
            }
        }

        /// <summary>
        /// Detaches the graph change notification.
        /// </summary>
        /// <param name="record">The record.</param>
        protected void DetachGraphChangeNotification(Record record)
        {
            foreach (var item in record.GetItems())
            {
                item.PropertyChanged -= this.OnGraphChange;
            }
        }

        /// <summary>
        /// Called when [graph change].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="PropertyChangedEventArgs" /> instance containing the event data.</param>
        private void OnGraphChange(object sender, PropertyChangedEventArgs args)
        {
            var record = sender as Record;
            if (record.IsNotNull())
            {
                // Keyed by Id, so repeated edits to the same record before the throttle fires
                // collapse into one pending entry holding the latest instance.
                this.currentGraphRecordChanges[record.Id] = record;
            }

            // The task is set even when the sender is not a Record; ThrottledGraphOnChanged then
            // finds nothing non-null and writes nothing.
            this.saveGraphChangesTask.Set();
        }

        /// <summary>
        /// Builds the records2.
        /// </summary>
        /// <param name="store2">The store2.</param>
        /// <param name="recordType">Type of the record.</param>
        /// <returns></returns>
        private static IEnumerable<Record> BuildRecords2(IStore store2, Record recordType)
        {
            // Returns an empty list when the second store is missing; with a type only that type
            // is queried, otherwise every record.
            return store2 != null ? (recordType != null 
                ? store2.All(recordType) : store2.Retrieve().ToObjects()) : new List<Record>();
        }

        /// <summary>
    /// Finds the record with the same id.
    /// </summary>
    /// <param name="r">The record.</param>
    /// <param name="records">The records.</param>
    /// <returns></returns>
    private static Record ById(Record r, IEnumerable<Record> records)
    {
      return records.FirstOrDefault(r2 => r2.Id == r.Id);
    }

        private Record ByPath(Record r)
        {
            string path;
            // Returns null when either the record or its path is missing from the path maps.
            if (this.path1.TryGetValue(r, out path))
            {
                Record found;
                if (this.path2.TryGetValue(path, out found))
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the view.
        /// </summary>
        /// <param name="r">The r.</param>
        /// <param name="two">The two.</param>
        /// <param name="allRecords">All records.</param>
        private void AddView(Record r, Record two, IEnumerable<Record> allRecords = null)
        {
            var dif = new RecordDiffView(r, two, this.UsePath, true, this.SplitIgnoredProperties(), allRecords);
            // When ShowDifference is set, only views whose two records differ are kept.
            if (SearchFilter(dif) && (!this.ShowDifference ||dif.IsDifferent))
            {
                // Add to list of records.
                UI.Update(() => this.RecordViews.Add(dif));
            }
        }

        /// <summary>
        /// Splits the ignored properties.
        /// </summary>
        /// <returns></returns>
        private IList<string> SplitIgnoredProperties()
        {
          // Split(',') keeps surrounding spaces and yields one empty entry when the text is empty.
          return this.ignoredProperties.Split(',');
        }

        /// <summary>
        /// Parses the search string.
        /// </summary>
        private void ParseSearchString()
        {
            // " OR " and " AND " are both plain separators; SearchFilter treats every term as OR.
            // For example "pump AND 12" gives the terms "pump" and "12", and a record matching
            // either one passes.
            var splitters = new[] { " OR ", " AND " };
            var parameters = this.Search.Split(
                splitters,
                StringSplitOptions.RemoveEmptyEntries);

            this.SearchParameters.Clear();
            foreach (var p in parameters)
            {
                this.SearchParameters.Add(p);
            }
        }

        /// <summary>
        /// Searches the filter.
        /// </summary>
        /// <param name="diff">The diff.</param>
        /// <returns></returns>
        private bool SearchFilter(RecordDiffView diff)
        {
            if (this.SearchParameters.Count == 0)
            {
                return true;
            }

            foreach (var search in this.SearchParameters)
            {
                // The match is case-sensitive substring matching against the Id, property names
                // and both values.
                if (diff.Id.ToString().Contains(search))
                {
                    return true;
                }

                foreach (var p in diff.Properties)
                {
                    if (p.Name != null && p.Name.Contains(search) ||
                        p.Value1 != null && p.Value1.ToString().Contains(search) ||
                        p.Value2 != null && p.Value2.ToString().Contains(search))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Clears the data.
        /// </summary>
        protected override void ClearData()
        {
        }

        #region Graph Edit Mode Commands

        /// <summary>
        /// Called when [copy sub graph].
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void OnCopySubGraph(RecordDiffView parameter)
        {
            if (parameter != null)
            {
                // The branch is read from the record's own store, which may be either store;
                // pasting always goes into the first store.
                this.copyBuffer = parameter.Record1.Store.RetrieveBranch(parameter.Record1).ToList();
            }
        }

        /// <summary>
        /// Called when [paste copy buffer].
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void OnPasteCopyBuffer(RecordDiffView parameter)
        {
            if (this.copyBuffer != null)
            {
                // The buffer is cloned and its Ids reassigned so it can be pasted again and never
                // collides with records already in the store.
                var clone = this.copyBuffer.Clone() as IList<Record>;
                Record.ReassignIds(clone);
                this.Store1.AddMany(clone);
                this.loadDataTask.Set();
            }
        }

        #endregion

        #region Edit Command
        /// <summary>
        /// Called when [delete]. Removes the given item from the store.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void OnDelete(RecordDiffView parameter)
        {
          if (parameter != null)
          {
            this.Store1.Delete(parameter.Record1);
            this.loadDataTask.Set();
          }
        }

        /// <summary>
        /// Called when [delete all]. Removes everything in the current selection.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void OnDeleteAll(string parameter)
        {
          // Deletes the first-store record of every visible view, so the current filter and search
          // decide what is removed.
          var selection = this.RecordViews.Select(r => r.Record1);
          this.Store1.DeleteMany(selection);
          this.loadDataTask.Set();
        }

        /// <summary>
        /// Called when [execute open].
        /// </summary>
        /// <param name="storeNumber">The store number.</param>
        public void ExecuteOpen(string storeNumber)
        {
            // Defaults to store 1; any parameter that contains "1" selects the first store,
            // anything else the second.
            storeNumber = storeNumber.IsNullOrEmpty() ? "1" : storeNumber;
            var store = storeNumber.Contains("1") ? this.Store1 : this.Store2;

            var questionResult = MessageBoxResult.No;

            UI.Update(() =>
            {
                // The dialog runs on the UI thread; only an explicit Yes continues, so No and
                // Cancel both abort.
                questionResult = MessageBox.Show(
                  UI.MainControl as Window,
                  "Opening file will overwrite the " + store.StoreType + " store. Do you wish to continue?",
                  "Store Overwrite Warning",
                  MessageBoxButton.YesNoCancel);              
            });

            if (questionResult != MessageBoxResult.Yes)
            {
              return;
            }

            UI.Busy(() =>
            {
                var file = UI.ShowOpenDialog("NormevexFileFormat", "OpenSetpointNormevexFile", true);

                if (file == string.Empty)
                {
                    return;
                }

                try
                {
                    // The store is emptied before the file is read, so a failure while reading
                    // leaves it empty.
                    store.InitializeToEmptyStore();
                    var fileType = MetFileType.Any;
                  
                    using (Stream stream = File.Open(file, FileMode.Open, FileAccess.Read))
                    {
                        try
                        {
                            fileType = MetFile.GetHeaderType(stream);
                        }
                        catch (Exception ex)
                        {
                            ex.Log("File was not a met file, opening as bin");
                            // When no header is recognised the stream is rewound and read as a
                            // plain binary record file, and the file type stays Any.
                            stream.Position = 0;
                        }

                      var records = stream.ToObjects();
                      var distinctRecords = new Dictionary<Guid, Record>();
                      // Types are matched by short type name only, so records of unsupported types
                      // in the file are dropped.
                      var validEditableRecords = records.Where(rec => SupportedEditRecordTypes.Any(sr => sr.GetType().Name == rec.GetType().Name));
                      var validTestRecords = records.Where(rec => SupportedTestStoreRecordTypes.Any(sr => sr.GetType().Name == rec.GetType().Name));
                      var validTemplateRecords = records.Where(rec => Metadata.SupportedTemplateRecordTypes.Any(sr => sr.GetType().Name == rec.GetType().Name));
                      var validPreferenceRecords = records.Where(rec => PreferenceModule.SupportedPreferenceRecordTypes.Any(sr => sr.GetType().Name == rec.GetType().Name));
            
                      // When Ids collide, the first list checked wins: editable records first,
                      // then test, template and preference records.
                      foreach (var validRecord in validEditableRecords)
                      {
                          if (!distinctRecords.ContainsKey(validRecord.Id))
                          {
                              distinctRecords[validRecord.Id] = validRecord;
                          }
                      }

                      foreach (var validRecord in validTestRecords)
                      {
                          if (!distinctRecords.ContainsKey(validRecord.Id))
                          {
                              distinctRecords[validRecord.Id] = validRecord;
                          }
                      }

                      foreach (var validRecord in validTemplateRecords)
                      {
                          if (!distinctRecords.ContainsKey(validRecord.Id))
                          {
                              distinctRecords[validRecord.Id] = validRecord;
                          }
                      }

                      foreach (var validRecord in validPreferenceRecords)
                      {
                        if (!distinctRecords.ContainsKey(validRecord.Id))
                        {
                          distinctRecords[validRecord.Id] = validRecord;
                        }
                      }

                      store.Send(distinctRecords.Values.ToStream());
                    }
                    
                    this.loadDataTask.Set();

                    UI.Update(() =>
                    {
                        // The detected file type becomes the default save format, so saving writes
                        // back in the same format.
                        this.SaveAsMetFileType = fileType;
                    });
                    UI.Notifier.Notify = "ConfigurationOpened".Translate();
                }
                catch (Exception ex)
                {
                    ex.Log(ex.Message);
                    UI.Notifier.Notify = new Advisory(Guid.Empty,
                        string.Empty,
                        string.Format("ConfigurationOpenedFailed".Translate(), ex.Message),
                        string.Empty,
                        GetType());
                }
            });
        }

        /// <summary>
        /// Executes the merge.
        /// </summary>
        /// <param name="nothing">The nothing.</param>
        public void ExecuteMerge(string nothing)
        {
            // get all records that are only in the second store
            var recordsToAdd = RecordViews.Where(r => r.Record1 == null && r.Record2 != null).Select(r => r.Record2).ToList();

            // set store readOnly state to false.
            (this.Store1 as Normevex.Core.Model.Store).IsReadOnly = false;
            
            // Add records to store 1
            foreach (var r in recordsToAdd)
            {
                try
                {
                    this.Store1.Add(r);
                    UI.Notifier.Notify = "Added record " + r.DisplayName;
                }
                catch (Exception ex)
                {
                    ex.Log("failed to merge record" + r.PrettyPrint());
                    UI.Notifier.Notify = "Failed to Add record " + r.DisplayName;
                }
            }

            // Refresh view
            this.loadDataTask.Set();
            // The count includes records that failed to add.
            UI.Notifier.Notify = "Added " + recordsToAdd.Count + " records to " + SelectedStore;
        }
        #endregion

        /// <summary>
        /// Attaches the change notification.
        /// </summary>
        /// <param name="record">The record.</param>
        protected void AttachChangeNotification(RecordDiffView record)
        {
            // Properties and the view share one handler; OnPropertyChanged tells them apart by
            // sender type and property name.
            record.Properties.Each(p => p.PropertyChanged += OnPropertyChanged);
            record.PropertyChanged += this.OnPropertyChanged;
        }

        /// <summary>
        /// Detaches the change notification.
        /// </summary>
        /// <param name="record">The record.</param>
        protected void DetachChangeNotification(RecordDiffView record)
        {
          record.Properties.Each(p => p.PropertyChanged -= this.OnPropertyChanged);
          record.PropertyChanged -= this.OnPropertyChanged;
        }
    }
}
