/*
 * Builds one flattened record per measurement by joining it with its channel, module, alert and
 * danger setpoints, band-pass, NX, window, tracking filter, waveform, tags and up to sixteen
 * machine states. All loads each related table once into dictionaries and builds a view for every
 * non-hidden measurement. ConvertFrom builds a single view with per-type queries. Both paths end
 * in AssignStates, which matches machine states to the view's train and case tag names. GetQuery
 * hands All, a related-record selector and ConvertFrom to CustomRecordQuery. The display strings
 * are computed from whatever records those loaders attached, so they vary with which links were
 * found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using Setpoint.Core.Domain;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// A read-model record: a measurement plus the records linked to it, exposed as flat properties
    /// so one row can show them all.
    /// </summary>
    [Composite]
    [ProtoContract]
    public class StateMeasurementRecordView : Record, IViewSelectable
    {
        /// <summary>
        /// Built from slot and channel numbers rather than names. Each missing part is dropped
        /// along with its separator, so module slot 3, channel 2 and measurement "Peak" give
        /// "3/2/Peak", while a view without a module gives "2/Peak".
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string NamePath
        {
            get
            {
                string path = "";
                if (this.Module.IsNotNull())
                {
                    path += this.Module.SlotNumberUI + "/";
                }
                if (this.Channel.IsNotNull())
                {
                    path += this.Channel.ChannelNumberUI + "/";
                }
                if (this.Measurement.IsNotNull())
                {
                    path += this.Measurement.DisplayName;
                }
                return path;
            }
        }

        /// <summary>
        /// The result is the base text, a space, then each gathered term followed by a space.
        /// Channel terms are added only when the channel has Meta, and tag names only when both
        /// Train and Case are set. If reading any of them throws, the exception is logged and the
        /// terms gathered so far are still returned.
        /// </summary>
        public override string ToSearchString(string criteria)
        {
            string terms = string.Empty;
            try
            {
                if (Measurement.IsNotNull())
                {
                    string measName = Measurement.Name;
                    terms += measName + " ";
                }
                if (Channel.IsNotNull() && Channel.Meta.IsNotNull())
                {
                    string channelMeta = Channel.Meta.ToString();
                    string channelName = Channel.Name;
                    terms += channelMeta + " ";
                    terms += channelName + " ";
                }
                if (Train.IsNotNull() && Case.IsNotNull())
                {
                    string trainTagName = Train.TagName;
                    string caseTagName = Case.TagName;
                    terms += trainTagName + " ";
                    terms += caseTagName + " ";
                }
            }
            catch (Exception e)
            {
                e.Log(e.Message);
            }
            return base.ToSearchString("") + " " + terms;
        }

        /// <summary>
        /// Same shape as NamePath but uses module and channel names, for example "Rack A/Ch
        /// 1/Peak".
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public override string DisplayName
        {
            get
            {
                string path = "";
                if (this.Module.IsNotNull())
                {
                    path += this.Module.Name + "/";
                }

                if (this.Channel.IsNotNull())
                {
                    path += this.Channel.Name + "/";
                }

                if (this.Measurement.IsNotNull())
                {
                    path += this.Measurement.DisplayName;
                }
                return path;
            }
        }

        /// <summary>
        /// Unlike NamePath, both separators are always written once a measurement exists, so a view
        /// with no module or channel yields "//Peak". With no measurement the translated "Empty"
        /// text is returned.
        /// </summary>
        public override string DisplayPath 
        {
            get
            {
                if (this.Measurement != null)
                {
                    var moduleDisplay = this.Module.IsNotNull() ? this.Module.SlotNumberUI.ToString() : string.Empty;
                    var channelDisplay = this.Channel.IsNotNull() ? this.Channel.DisplayName : string.Empty;
                    return moduleDisplay + "/" + channelDisplay + "/" + this.Measurement.DisplayName;
                }
                else
                {
                    return "Empty".Translate();
                }
            }
            set { displayPath = value; }
        }

        private string displayPath;

        /// <summary>
        /// DisplayName plus the measurement type's description in parentheses when Meta is a
        /// MeasurementType, for example "Rack A/Ch 1/Peak (Velocity)". Assignments to this property
        /// are ignored.
        /// </summary>
        public override string DesignName
        {

            get
            {
                string path = "";
                if (this.Module.IsNotNull())
                {
                    path += this.Module.Name + "/";
                }
                if (this.Channel.IsNotNull())
                {
                    path += this.Channel.Name + "/";
                }
                if (this.Measurement.IsNotNull())
                {
                    path += this.Measurement.DisplayName;
                    var type = this.Measurement.Meta as MeasurementType;
                    if (type != null)
                    {
                        path += " (" + type.Description + ")";
                    }
                }
                return path;
            }
            set { }
        }

        private Measurement measurement;

        /// <summary>
        /// The ProtoMember numbers identify fields in the protobuf-net wire format, so changing or
        /// reusing one stops earlier serialized views from reading back correctly.
        /// </summary>
        [DataMember, ProtoMember(1)]
        public Measurement Measurement
        {
            get { return measurement; }
            set { Set(ref measurement, value, "Measurement"); }
        }

        private Channel channel;

        [DataMember, ProtoMember(2)]
        public Channel Channel
        {
            get { return channel; }
            set { Set(ref channel, value, "Channel"); }
        }

        private SetPoint alert;

        /// <summary>
        /// In All this is the setpoint whose Severity equals Severity.AlertSeverity. In ConvertFrom
        /// it is picked by raw SeverityId instead.
        /// </summary>
        [DataMember, ProtoMember(3)]
        public SetPoint Alert
        {
            get { return alert; }
            set { Set(ref alert, value, "Alert"); }
        }

        private SetPoint danger;

        [DataMember, ProtoMember(4)]
        public SetPoint Danger
        {
            get { return danger; }
            set { Set(ref danger, value, "Danger"); }
        }

        private Module module;

        [DataMember, ProtoMember(5)]
        public Module Module
        {
            get { return module; }
            set { Set(ref module, value, "Module"); }
        }

        private BandPass bandPass;

        [DataMember, ProtoMember(6)]
        public BandPass BandPass
        {
            get { return bandPass; }
            set { Set(ref bandPass, value, "BandPass"); }
        }

        private NX nx;

        [DataMember, ProtoMember(8)]
        public NX NX
        {
            get { return nx; }
            set { Set(ref nx, value, "NX"); }
        }

        /// <summary>
        /// Reports whether an NX record is attached. The empty setter lets bindings write to it
        /// without effect, and the attributes keep it out of every serializer and the SubSonic
        /// schema.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore, UsedImplicitly]
        public bool EnableNX { get { return this.NX.IsNotNull(); } set { } }

        private Tag train;
        /// <summary>
        /// Filled only by All, and only when AddTags is set and the view has a channel.
        /// AssignStates reads its TagName to find the machine states.
        /// </summary>
        [DataMember, ProtoMember(9)]
        public Tag Train
        {
            get { return train; }
            set { Set(ref train, value, "Train"); }
        }

        private Tag _case;
        [DataMember, ProtoMember(10)]
        public Tag Case
        {
            get { return _case; }
            set { Set(ref _case, value, "Case"); }
        }

        private bool addTags;
        /// <summary>
        /// Controls whether All loads the Tag table at all. When it is false, Train and Case stay
        /// null and AssignStates skips every view.
        /// </summary>
        [DataMember, ProtoMember(11)]
        public bool AddTags
        {
            get { return addTags; }
            set { Set(ref addTags, value, "AddTags"); }
        }

        private string addedReferences;
        [DataMember, ProtoMember(12)]
        public string AddedReferences
        {
            get { return addedReferences; }
            set { Set(ref addedReferences, value, "AddedReferences"); }
        }

        private WindowSpan window;
        [DataMember, ProtoMember(13)]
        public WindowSpan Window
        {
            get { return window; }
            set { Set(ref window, value, "Window"); }
        }

        private TrackingFilter trackingFilter;
        [DataMember, ProtoMember(14)]
        public TrackingFilter TrackingFilter
        {
            get { return trackingFilter; }
            set { Set(ref trackingFilter, value, "TrackingFilter"); }
        }

        /// <summary>
        /// Same pattern as EnableNX: true exactly when a TrackingFilter is attached, and writes are
        /// discarded.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore, UsedImplicitly]
        public bool EnableTrackingFilter
        {
            get { return this.TrackingFilter.IsNotNull(); }
            set { }
        }

        /// <summary>
        /// Starts with the view itself, then the related records in a fixed order ending with
        /// DefaultState and State1 to State15. Unlike the GetQuery selector, this list leaves out
        /// Module, Train and Case.
        /// </summary>
        public override IList<Record> GetItems()
        {
            return new List<Record> { this }
                .Append(this.Measurement)
                .Append(this.Channel)
                .Append(Alert)
                .Append(Danger)
                .Append(this.BandPass)
                .Append(this.NX)
                .Append(Window)
                .Append(this.TrackingFilter)
                .Append(this.Waveform)
                .Append(this.DefaultState)
                .Append(this.State1)
                .Append(this.State2)
                .Append(this.State3)
                .Append(this.State4)
                .Append(this.State5)
                .Append(this.State6)
                .Append(this.State7)
                .Append(this.State8)
                .Append(this.State9)
                .Append(this.State10)
                .Append(this.State11)
                .Append(this.State12)
                .Append(this.State13)
                .Append(this.State14)
                .Append(this.State15);
        }

        /// <summary>
        /// Queries on the Measurement type. It passes All as the bulk loader, a function listing
        /// each view's related records, and ConvertFrom for converting a single record.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<StateMeasurementRecordView>(this, typeof(Measurement), All, 
                view => new List<Record>
                    { view.Channel, view.Measurement, view.Danger, view.Alert, view.BandPass, view.NX, view.Window, view.TrackingFilter,
                      view.Waveform, view.Train, view.Case, view.DefaultState, view.State1, view.State2, view.State3, view.State4,
                      view.State5, view.State6, view.State7, view.State8, view.State9, view.State10, view.State11, view.State12, view.State13,
                      view.State14, view.State15 }, ConvertFrom);
        }

        /// <summary>
        /// For each view that has both Train and Case, collects the states whose machine has a
        /// MachineAsset equal to either tag name. Each collected state is then placed in the slot
        /// matching its Number. Numbers outside 0 to 15 are ignored. When two collected states
        /// share a Number, the later one in allStates wins. Views lacking either tag keep whatever
        /// states they already had.
        /// </summary>
        private static void AssignStates(List<MachineState> allStates, List<Setpoint.Core.Domain.Machine> allMachines, List<StateMeasurementRecordView> stateMeasurementRecordViews)
        {
            foreach (StateMeasurementRecordView measurementRecordView in stateMeasurementRecordViews)
            {
                if (measurementRecordView.Train != null && measurementRecordView.Case != null)
                {
                    var trainTagName = measurementRecordView.Train.TagName;
                    var caseTagName = measurementRecordView.Case.TagName;
                    var machineStates = new List<MachineState>();

                    foreach (var state in allStates)
                    {
                        // SingleOrDefault throws InvalidOperationException if two machines share
                        // an Id. Callers pass only master rows, where Id equals MasterId. The
                        // lookup scans every machine for each state.
                        var machine = allMachines.Where(mach => mach.Id == state.MachineId).SingleOrDefault();
                        if (machine != null && (machine.MachineAsset == trainTagName || machine.MachineAsset == caseTagName))
                        {
                            machineStates.Add(state);
                        }
                    }

                    foreach (var state in machineStates)
                    {
                        // Example: a state with Number 3 whose machine asset equals the train tag
                        // name lands in State3, and Number 0 lands in DefaultState.
                        if (state.Number == 0)
                        {
                            measurementRecordView.DefaultState = state;
                        }
                        else if (state.Number == 1)
                        {
                            measurementRecordView.State1 = state;
                        }
                        else if (state.Number == 2)
                        {
                            measurementRecordView.State2 = state;
                        }
                        else if (state.Number == 3)
                        {
                            measurementRecordView.State3 = state;
                        }
                        else if (state.Number == 4)
                        {
                            measurementRecordView.State4 = state;
                        }
                        else if (state.Number == 5)
                        {
                            measurementRecordView.State5 = state;
                        }
                        else if (state.Number == 6)
                        {
                            measurementRecordView.State6 = state;
                        }
                        else if (state.Number == 7)
                        {
                            measurementRecordView.State7 = state;
                        }
                        else if (state.Number == 8)
                        {
                            measurementRecordView.State8 = state;
                        }
                        else if (state.Number == 9)
                        {
                            measurementRecordView.State9 = state;
                        }
                        else if (state.Number == 10)
                        {
                            measurementRecordView.State10 = state;
                        }
                        else if (state.Number == 11)
                        {
                            measurementRecordView.State11 = state;
                        }
                        else if (state.Number == 12)
                        {
                            measurementRecordView.State12 = state;
                        }
                        else if (state.Number == 13)
                        {
                            measurementRecordView.State13 = state;
                        }
                        else if (state.Number == 14)
                        {
                            measurementRecordView.State14 = state;
                        }
                        else if (state.Number == 15)
                        {
                            measurementRecordView.State15 = state;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Loads every related table once and joins in memory, avoiding the per-measurement queries
        /// that ConvertFrom makes.
        /// </summary>
        private IEnumerable<StateMeasurementRecordView> All(IRepository repo)
        {
            var bandPasses = repo.All<BandPass>().Select(b => b).ToList();
            // Filled with the indexer rather than ToDictionary, so a second band-pass for the same
            // measurement replaces the first instead of throwing.
            var bp = new Dictionary<Guid, BandPass>();
            foreach (var x in bandPasses)
            {
                bp[x.MeasurementId] = x;
            }

            // ToDictionary throws ArgumentException on a duplicate key. The same holds for the
            // window, tracking-filter, channel and setpoint lookups below.
            var moduleLookup = repo.All<Module>().ToList().ToDictionary(x => x.Id, x => x);
            var windows = repo.All<WindowSpan>().ToDictionary(x => x.MeasurementId, x => x);
            var nxs = repo.All<NX>().ToList();
            // Keyed by AmplitudeId. The loop below extends it so that each phase measurement
            // reuses the NX of its amplitude parent.
            var nx = new Dictionary<Guid, NX>();
            foreach (var x in nxs)
            {
                nx[x.AmplitudeId] = x;
            }
            var phaseRelationships = repo.All<Relationship>().Where((r, i) => r.TypeId == Relationship.HasPhase).ToList();
            foreach (var r in phaseRelationships)
            {
                // Example: an NX with AmplitudeId A and a HasPhase relationship from parent A to
                // child P make nx[P] the same NX. This overwrites any entry P already had.
                if (nx.TryGetValue(r.ParentId, out NX link))
                {
                    nx[r.ChildId] = link;
                }
            }
            var trackingFilters = repo.All<TrackingFilter>().ToDictionary(x => x.MeasurementId, x => x);
            var channels = repo.All<Channel>().ToList().ToDictionary(x => x.Id, x => x);
            var alarms = repo.All<SetPoint>().ToList().ToDictionary(x => x.Id, x => x);
            // Stays null unless AddTags is set. The guard at the tag lookup checks AddTags first,
            // so tags is never dereferenced while null.
            Dictionary<Tuple<int, Guid>, Tag> tags = null;
            if (AddTags)
            {
                // Keyed by (TagTypeId, SourceId). Two tags with the same pair make ToDictionary
                // throw.
                tags = repo.All<Tag>().ToList().ToDictionary(t => Tuple.Create(t.TagTypeId, t.SourceId));
            }
            var waveforms = repo.All<Waveform>().ToList();
            // Hidden measurements are excluded here, so they get no view and any setpoints
            // attached to them are skipped later.
            var measurements = repo.All<Measurement>().Where(m => m.Index != Measurement.HiddenMeasurement).ToList();
            var results = new Dictionary<Guid, StateMeasurementRecordView>();
            foreach (var meas in measurements)
            {
                // The view takes the measurement's Id. Lookups that find nothing leave the
                // property null. Waveform is found by a linear scan, keeping the first match.
                var view = new StateMeasurementRecordView
                {
                    Id = meas.Id,
                    Measurement = meas,
                    Channel = channels.LookUpOrDefault(meas.ChannelId),
                    BandPass = bp.LookUpOrDefault(meas.Id),
                    NX = nx.LookUpOrDefault(meas.Id),
                    Window = windows.LookUpOrDefault(meas.Id),
                    TrackingFilter = trackingFilters.LookUpOrDefault(meas.Id),
                    Waveform = waveforms.FirstOrDefault(wf => wf.MeasurementId == meas.Id),
                };
                if(AddTags && view.Channel.IsNotNull())
                {
                    Tag train;
                    // A tag of type 0 on the channel becomes Train and one of type 1 becomes Case.
                    // TryGetValue leaves the out variable null when no tag exists.
                    tags.TryGetValue(Tuple.Create(0, view.Channel.Id), out train);
                    Tag body;
                    tags.TryGetValue(Tuple.Create(1, view.Channel.Id), out body);

                    view.Train = train;
                    view.Case = body;
                }
                if (view.Channel.IsNotNull() && moduleLookup.TryGetValue(view.Channel.ModuleId, out Module module))
                {
                    view.Module = module;
                }
                // Add throws if two measurements share an Id.
                results.Add(meas.Id, view);
            }
            // Runs after every view exists, so setpoints can be matched by MeasurementId.
            // Setpoints of other severities are ignored. A later setpoint of the same severity
            // overwrites an earlier one.
            foreach (var alarm in alarms.Values)
            {
                if (results.TryGetValue(alarm.MeasurementId, out StateMeasurementRecordView view))
                {
                    if (alarm.Severity == Severity.AlertSeverity)
                    {
                        view.Alert = alarm;
                    }
                    else if (alarm.Severity == Severity.DangerSeverity)
                    {
                        view.Danger = alarm;
                    }
                }
            }
            // Only master rows, where Id equals MasterId, are used for both states and machines.
            var allStates = repo.All<MachineState>().Where(st => st.Id == st.MasterId).ToList();
            var allMachines = repo.All<Setpoint.Core.Domain.Machine>().ToList().Where(mach => mach.Id == mach.MasterId).ToList();
            AssignStates(allStates, allMachines, results.Values.ToList());

            // Sorting happens only when the first view has a Module. Otherwise the views come back
            // in dictionary enumeration order. Nulls in the nullable slot and channel keys sort
            // before any value.
            if (results.Values.Count > 0 && results.Values.First().Module.IsNotNull())
            {
                return results.Values.OrderBy(r => r.Module?.SlotNumber)
                    .ThenBy(r => r.Channel?.Number)
                    .ThenBy(r => r.Measurement.Name);
            }
            return results.Values;
        }

        /// <summary>
        /// Throws NullReferenceException when rec is not a Measurement, and returns null for a
        /// hidden measurement, matching the filter in All.
        /// </summary>
        public static StateMeasurementRecordView ConvertFrom(IRepository repo, Record rec)
        {
            var measurement = rec as Measurement;
            if (measurement == null)
            {
                throw new NullReferenceException();
            }
            if (measurement.Index == Measurement.HiddenMeasurement)
            {
                return null;
            }
            Module module = null;
            // If the channel is missing, the module stays null because no module lookup is made.
            Channel channel = repo.Single<Channel>(measurement.ChannelId);
            if (channel.IsNotNull())
            {
                module = repo.Single<Module>(channel.ModuleId);
            }
            // A deferred query, enumerated once for Alert and once for Danger.
            var alarms = repo.All<SetPoint>().Where(x => x.MeasurementId == measurement.Id);
            var phaseRelationship = repo.All<Relationship>().FirstOrDefault(r => r.ChildId == measurement.Id && r.TypeId == Relationship.HasPhase);
            // Here the measurement's own NX takes precedence, and the phase parent's NX is used
            // only when none exists. In All, the parent's NX replaces the child's own entry.
            NX nx = repo.All<NX>().FirstOrDefault(n => n.AmplitudeId == measurement.Id);
            if (nx == null && phaseRelationship != null)
            {
                nx = repo.All<NX>().FirstOrDefault(n => n.AmplitudeId == phaseRelationship.ParentId);
            }
            var view = new StateMeasurementRecordView
            {
                Id = measurement.Id,
                Measurement = measurement,
                Module = module,
                Channel = channel,
                BandPass = repo.All<BandPass>().FirstOrDefault(bp => bp.MeasurementId == measurement.Id),
                NX = nx,
                Window = repo.All<WindowSpan>().FirstOrDefault(ws => ws.MeasurementId == measurement.Id),
                Waveform = repo.All<Waveform>().FirstOrDefault(wf => wf.MeasurementId == measurement.Id),
                TrackingFilter = repo.All<TrackingFilter>().FirstOrDefault(tf => tf.MeasurementId == measurement.Id),
                Alert = alarms.FirstOrDefault(x => x.SeverityId == 2),
                Danger = alarms.FirstOrDefault(x => x.SeverityId == 1),
            };
            // This path sets no Train or Case, so AssignStates finds both null and leaves every
            // state property unset.
            var allStates = repo.All<MachineState>().Where(st => st.Id == st.MasterId).ToList();
            var allMachines = repo.All<Setpoint.Core.Domain.Machine>().ToList().Where(mach => mach.Id == mach.MasterId).ToList();
            AssignStates(allStates, allMachines, new List<StateMeasurementRecordView> { view });
            return view;
        }

        private Waveform waveform;
        /// <summary>
        /// Protobuf field 15 is declared here, after the loaders, but it belongs with the other
        /// serialized links.
        /// </summary>
        [DataMember, ProtoMember(15)]
        public Waveform Waveform
        {
            get { return waveform; }
            set { Set(ref waveform, value, "Waveform"); }
        }

        /// <summary>
        /// DefaultState holds the state with Number 0. Like State1 to State15, it has no
        /// ProtoMember, so protobuf-net does not serialize it. It is filled only by AssignStates.
        /// </summary>
        MachineState defaultState;
        public MachineState DefaultState
        {
            get { return defaultState; }
            set { Set(ref defaultState, value, "DefaultState"); }
        }

        MachineState state1;
        /// <summary>
        /// State1 to State15 follow one pattern: each holds the matched state whose Number equals
        /// its suffix.
        /// </summary>
        public MachineState State1
        {
            get { return state1; }
            set { Set(ref state1, value, "State1"); }
        }

        MachineState state2;
        public MachineState State2
        {
            get { return state2; }
            set { Set(ref state2, value, "State2"); }
        }

        MachineState state3;
        public MachineState State3
        {
            get { return state3; }
            set { Set(ref state3, value, "State3"); }
        }

        MachineState state4;
        public MachineState State4
        {
            get { return state4; }
            set { Set(ref state4, value, "State4"); }
        }

        MachineState state5;
        public MachineState State5
        {
            get { return state5; }
            set { Set(ref state5, value, "State5"); }
        }

        MachineState state6;
        public MachineState State6
        {
            get { return state6; }
            set { Set(ref state6, value, "State6"); }
        }

        MachineState state7;
        public MachineState State7
        {
            get { return state7; }
            set { Set(ref state7, value, "State7"); }
        }

        MachineState state8;
        public MachineState State8
        {
            get { return state8; }
            set { Set(ref state8, value, "State8"); }
        }

        MachineState state9;
        public MachineState State9
        {
            get { return state9; }
            set { Set(ref state9, value, "State9"); }
        }

        MachineState state10;
        public MachineState State10
        {
            get { return state10; }
            set { Set(ref state10, value, "State10"); }
        }

        MachineState state11;
        public MachineState State11
        {
            get { return state11; }
            set { Set(ref state11, value, "State11"); }
        }

        MachineState state12;
        public MachineState State12
        {
            get { return state12; }
            set { Set(ref state12, value, "State12"); }
        }

        MachineState state13;
        public MachineState State13
        {
            get { return state13; }
            set { Set(ref state13, value, "State13"); }
        }

        MachineState state14;
        public MachineState State14
        {
            get { return state14; }
            set { Set(ref state14, value, "State14"); }
        }

        MachineState state15;
        public MachineState State15
        {
            get { return state15; }
            set { Set(ref state15, value, "State15"); }
        }

        /// <summary>
        /// Returns empty unless UseActiveRecord is set. In that case Measurement must be non-null
        /// and its Meta must be a MeasurementType, because the direct cast throws otherwise.
        /// </summary>
        [SubSonicIgnore, IgnoreDataMember, ProtoIgnore]
        public string ViewName
        {
            get
            {
                if (UseActiveRecord)
                {
                    var meta = (MeasurementType)this.Measurement.Meta;
                    return meta.ViewName;
                }
                return string.Empty;
            }
        }

    }
}
