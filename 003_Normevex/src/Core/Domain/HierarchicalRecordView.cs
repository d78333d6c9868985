/*
 * Builds a three-level menu: monitor modules, then their channels, then the measurement templates
 * that can be added to each channel. Choosing a template node adds a measurement. All clears
 * ChildMenuItems and fills modules before channels, because each channel is attached by looking up
 * a module node that already exists. AllMeasurements decides for each template whether it is
 * enabled, with extra rules for max-XY and static pressure templates. ExecuteAction creates the
 * measurement in the edit store, then validates it and raises a view-changed command on the UI
 * thread. The relationship and template lists are static and are loaded once from Metadata.Store
 * for all instances.
 */
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Threading;

namespace Normevex.Core.Domain
{
    [Composite]
    public class HierarchicalRecordView : Record, IHierarchicalMenu, INamed
    {
        /// <summary>
        /// The list is loaded on first read, and nothing here resets it afterwards.
        /// </summary>
        static IEnumerable<Relationship> refs;
        static IEnumerable<Relationship> AllReferences { get { if (refs == null) refs = Metadata.Store.All(new Relationship()); return refs; } }

        static IDictionary<Guid, Template> allTemplates;
        /// <summary>
        /// Templates are keyed by Id; ToDictionary throws if two templates share an Id.
        /// </summary>
        static IDictionary<Guid, Template> AllAllTemplates { get { if (allTemplates == null) allTemplates = Metadata.Store.All(new Template()).ToDictionary(t => t.Id); return allTemplates; } }

        public bool CanExecute { get; set; } = true;
        public ICommand SelectAddableMeasurement { get; set; }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool IsLeaf
        {
            // A channel with no addable templates is also a leaf.
            get { return ChildMenuItems.Count == 0;  }
        }
        [ProtoIgnore]
        [SubSonicIgnore]
        public ObservableCollection<HierarchicalRecordView> ChildMenuItems { get; } = new ObservableCollection<HierarchicalRecordView>();
        
        public Record EncapsulatedRecord { get; set; }
        /// <summary>
        /// Only template nodes set this: Item1 is the channel and Item2 is the module.
        /// </summary>
        public Tuple<Record, Record> RecordPair;
        /// <summary>
        /// Static (channel Id, template Id) pairs, shared by all views, that block the same
        /// template being added to the same channel again for about five seconds.
        /// </summary>
        public static List<Tuple<Guid, Guid>> RecentAddList = new List<Tuple<Guid, Guid>>();

        public void ExecuteAction(IStore editStore, IStore templates)
        {
            // Module and channel nodes have no RecordPair, so choosing them does nothing.
            if (RecordPair == null) return;
            Tuple<Guid, Guid> currentAdd = new Tuple<Guid, Guid>(RecordPair.Item1.Id, EncapsulatedRecord.Id);
            // A second request for the same channel and template is ignored until the background
            // task below removes the pair 5 × 1000 ms = 5 s later.
            if (RecentAddList.Contains(currentAdd)) return;
            RecentAddList.Add(currentAdd);

            Task.Factory.StartAction(() =>
            {
                Thread.Sleep(5 * 1000);
                RecentAddList.Remove(currentAdd);
            });

            // The new measurement takes the channel from RecordPair and the template from this
            // node's record.
            Measurement meas = new Measurement() { Id = Guid.NewGuid(), ChannelId = RecordPair.Item1.Id, TemplateId = EncapsulatedRecord.Id };
            var records = editStore.AddFrom(meas, templates);

            UI.Update(() =>
            {
                // Records that are not measurements give null through ?. and never match; the
                // first measurement built from this template is taken.
                Record newMeasRecord = records.Find(rec => (rec as Measurement)?.TemplateId == meas.TemplateId);
                // The measurement is read again from editStore by Id, and that copy is what gets
                // validated and passed to the command.
                Engine.Validate(editStore.Single<Measurement>(newMeasRecord.Id));
                (SelectAddableMeasurement as DelegateCommand<object>).Changed();

                UI.RaiseCommandHandlers(NormevexCommands.ApplicationViewChanged, editStore.Single<Measurement>(newMeasRecord.Id));
            }, priority: DispatcherPriority.Normal);
        }
        public bool CanExecuteAction(object a)
        {
            // The returned value is always CanExecute; the tooltip text is only a side effect. The
            // max-XY message wins over the consumed message when both apply.
            bool available = CanExecute;
            if (ShowToolTip)
            {
                if (!canExecuteMaxXY && IsMaxXYTemplate(EncapsulatedRecord as Template))
                    ToolTip = "AddableMeasurementMaxXYHasNoPairs".Translate();
                else if(!available)
                    ToolTip = "AddableMeasurementConsumed".Translate();
                else
                    ToolTip = "AddableMeasurementAvailable".Translate();
            }

            return available;
        }

        int toolTipSize = 350;
        /// <summary>
        /// The getter recalculates from the tooltip length and overrides any set value: 27 or more
        /// characters exceed 26.4 and give 350, while 26 or fewer give 100.
        /// </summary>
        public int ToolTipSize { get { toolTipSize = toolTip.Length > 26.4 ? 350 : 100; return toolTipSize; } set { toolTipSize = value; } }

        string toolTip = string.Empty;
        public bool ShowToolTip { get; set; } = true;
        public string ToolTip
        {
            get
            {
                // Visibility is recalculated and announced on every read, so an empty tooltip is
                // hidden.
                ToolTipVisibility = (toolTip == string.Empty) ? Visibility.Hidden : Visibility.Visible;
                Notify("ToolTipVisibility");
                return toolTip;
            }

            set
            {
                toolTip = value;
                // The change is announced through UI.BeginUpdate at Normal priority rather than
                // directly in the setter.
                UI.BeginUpdate(() =>
                {
                    Notify("ToolTip");
                }, DispatcherPriority.Normal);
            }
        }
        public Visibility ToolTipVisibility { get; set; }

        bool canExecuteMaxXY = true;
        public bool CanExecuteMaxXY { get { return canExecuteMaxXY; } set { canExecuteMaxXY = value; } }

        public int Order { get; set; }
        public string Name { get; set; }

        protected override IQueryableRecord GetQuery()
        {
            // A node's children in the query are its ChildMenuItems, and ConvertFrom only casts
            // the record.
            return new CustomRecordQuery<HierarchicalRecordView>(this, typeof(Module), All,
                view => ChildMenuItems, ConvertFrom);
        }
        public Guid Parent { get; set; }

        public IEnumerable<IHierarchicalMenu> GetChildren()
        {
            return ChildMenuItems;
        }

        private static HierarchicalRecordView ConvertFrom(IRepository repo, Record rec)
        {
            // Returns null when rec is not a HierarchicalRecordView.
            return rec as HierarchicalRecordView;
        }

        private IEnumerable<HierarchicalRecordView> All(IRepository repo)
        {
            // Clearing first keeps repeated calls from duplicating nodes.
            ChildMenuItems.Clear();
            AllModules(repo);
            AllChannels(repo);
            return ChildMenuItems;
        }
        private void AllModules(IRepository repo)
        {
            var modules = repo.All<Module>().ToList();
            modules.ForEach(module => // Top Level
            {
                // Only monitor modules become top-level nodes, named by display name and UI slot
                // number.
                if (module.IsMonitor)
                {
                    ChildMenuItems.Add(new HierarchicalRecordView
                    {
                        Id = Guid.NewGuid(),
                        EncapsulatedRecord = module,
                        Name = module.DisplayName.AppendAfter(" ").AppendAfter(module.SlotNumberUI.ToString())
                    });
                }
            });
        }
        private void AllChannels(IRepository repo)
        {
            var measurements = repo.All<Measurement>().ToList(); // What measurements do we have?
            foreach (var channel in repo.All<Channel>()) // Second level - All Instantiated channels recorded for each module.
            {
                HierarchicalRecordView matchingModule = ChildMenuItems.FirstOrDefault(module => module.EncapsulatedRecord.Id == channel.ModuleId);
                // Channels whose module is not a monitor node are skipped.
                if (matchingModule.IsNotNull())
                {
                    HierarchicalRecordView channelTemp = new HierarchicalRecordView
                    {
                        Id = Guid.NewGuid(),
                        EncapsulatedRecord = channel,
                        Name = channel.DisplayName,
                        Parent = matchingModule.Id,
                        ShowToolTip = false
                    };
                    AllMeasurements(matchingModule, channelTemp, measurements);
                    // A channel with no template children is marked as not executable.
                    if (channelTemp.ChildMenuItems.Count == 0) channelTemp.CanExecute = false;
                    matchingModule.ChildMenuItems.Add(channelTemp);
                }
            }
        }
        private void AllMeasurements(HierarchicalRecordView matchingModule, HierarchicalRecordView channelTemp, IEnumerable<Measurement> measurements)
        {
            ITemplateRoot templatedRoot = (ITemplateRoot)channelTemp.EncapsulatedRecord;
            // The candidates are the children of the channel's template through Type
            // relationships, sorted by Order. Ids missing from the template dictionary are
            // skipped.
            IEnumerable<Template> templates = AllReferences.Where(r => r.ParentId == templatedRoot.TemplateId && r.RelationshipType == RelationshipTypes.Type
                    && AllAllTemplates.ContainsKey(r.ChildId)).OrderBy(r => r.Order).Select(r => AllAllTemplates[r.ChildId]);
            foreach (Template addable in templates)
            {
                bool addableAllowed = false;
                bool validMaxXYPairs = false;
                bool addableNotInUse = false;

                // A template is not in use when this channel has no measurement already built from
                // it.
                addableNotInUse = AddableNotInUse(channelTemp, measurements, addable);

                // A max-XY template also needs channel 1 or 3 with PairAB set. A static pressure
                // template is also disabled once the channel has a measurement from the hack
                // static pressure template.
                if (IsMaxXYTemplate(addable))
                {
                    validMaxXYPairs = IsMaxXYTemplate(addable) && IsValidMaxXYChannel(channelTemp.EncapsulatedRecord as Channel) && PairsDefined(channelTemp);
                    addableAllowed = addableNotInUse && validMaxXYPairs;
                }
                else if(IsStaticPressureTemplate(addable))
                    addableAllowed = addableNotInUse && !measurements.Any(m => m.TemplateId == ConfigurationRetrieve.ADDABLE_HACK_STATIC_PRESSURE_MEASUREMENT_TEMPLATE_ID && m.ChannelId == channelTemp.EncapsulatedRecord.Id);
                else
                    addableAllowed = addableNotInUse;
                HierarchicalRecordView measTemplate = new HierarchicalRecordView
                {
                    Id = Guid.NewGuid(),
                    EncapsulatedRecord = addable,
                    Name = addable.DisplayName,
                    Parent = channelTemp.Id,
                    RecordPair = new Tuple<Record, Record>(channelTemp.EncapsulatedRecord, matchingModule.EncapsulatedRecord),
                    CanExecute = addableAllowed,
                    CanExecuteMaxXY = validMaxXYPairs
                };

                // Max-XY templates are left out entirely on channels other than 1 and 3, while
                // other disallowed templates stay in the menu but are disabled.
                if (!IsMaxXYTemplate(addable) || (IsMaxXYTemplate(addable) && IsValidMaxXYChannel(channelTemp.EncapsulatedRecord as Channel)))
                    channelTemp.ChildMenuItems.Add(measTemplate);
            }
        }

        private static bool IsMaxXYTemplate(Template template)
        {
            // A template counts as max-XY only if its Id equals one of these three configured Ids.
            return template.Id == ConfigurationRetrieve.ADDABLEMAX_XY_RV_MEASUREMENT_TEMPLATE_ID ||
                   template.Id == ConfigurationRetrieve.ADDABLEMAX_XY_ACCEL_MEASUREMENT_TEMPLATE_ID ||
                   template.Id == ConfigurationRetrieve.ADDABLEMAX_XY_VELOCITY_MEASUREMENT_TEMPLATE_ID;
        }
        private static bool IsStaticPressureTemplate(Template template)
        {
            // Either of the two configured static pressure Ids marks a static pressure template.
            return template.Id == ConfigurationRetrieve.ADDABLE_HACK_STATIC_PRESSURE_MEASUREMENT_TEMPLATE_ID ||
                   template.Id == ConfigurationRetrieve.ADDABLE_STATIC_PRESSURE_MEASUREMENT_TEMPLATE_ID;            
        }
        private static bool AddableNotInUse(HierarchicalRecordView channelTemp, IEnumerable<Measurement> measurements, Template addable)
        {
            return !measurements.Any(m => m.TemplateId == addable.Id && m.ChannelId == channelTemp.EncapsulatedRecord.Id);
        }
        private static bool PairsDefined(HierarchicalRecordView channelTemp)
        {
            Channel channel = channelTemp.EncapsulatedRecord as Channel;
            // Pairs count as defined only for a Channel whose PairAB flag is set; any other record
            // gives false.
            if(channel.IsNotNull() && channel.PairAB)
                return true;
            return false;
        }
        private static bool IsValidMaxXYChannel(Channel channel)
        {
            // Only channels whose UI number is 1 or 3 qualify, and a null channel gives false.
            return channel.IsNotNull() && (channel.ChannelNumberUI == 1 || channel.ChannelNumberUI == 3);
        }
    }
}
