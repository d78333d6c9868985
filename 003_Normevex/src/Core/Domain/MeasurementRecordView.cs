/*
 * Combines one measurement with its related records into a single view record used for display
 * text, search and import. The related records are the channel, module, alert and danger set
 * points, band pass, NX, window, tracking filter, waveform, segment and optional train and case
 * tags. GetQuery wires two loaders into CustomRecordQuery: All builds every view at once from
 * in-memory dictionaries, and ConvertFrom builds one view from a single measurement with separate
 * repository queries. The sample-rate properties build their list lazily into a cached field.
 * Whether they do anything depends on UseActiveRecord, Store and the measurement's
 * MeasurementType.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using Waveform = Normevex.Core.Domain.DataRecords.Waveform;

#endregion

namespace Normevex.Core.Domain
{
    /// <summary>
    /// ProtoMember numbers on the properties below are the protobuf wire keys, so renumbering one
    /// makes previously serialized views read that field into the wrong member or drop it.
    /// </summary>
    [ProtoContract, Normevex.Core.Model.Meta.Composite]
    public class MeasurementRecordView : Record, IViewSelectable
    {
        /// <summary>
        /// This list is static and shared by every instance, and its tuples are added by reference
        /// into each instance's rate list. Tuple equality compares both items, so ("512", 512)
        /// matches only an entry with exactly that label and that rate.
        /// </summary>
        public static List<Tuple<string, int>> RecipAdditionalSampleRates = new List<Tuple<string, int>>()
        {
            new Tuple<string, int>("512", 512),
            new Tuple<string, int>("1024", 1024)
        };

        /// <summary>
        /// Builds a slash path from whichever parts are present, with a slash after the module and
        /// channel parts. For example, slot 3, channel 2 and measurement "Overall" give
        /// "3/2/Overall". With no module the result is "2/Overall", and with no measurement it is
        /// "3/2/" with a trailing slash.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string NamePath
        {
            get
            {
                var path = "";
                if (Module.IsNotNull())
                {
                    path += Module.SlotNumberUI + "/";
                }
                if (Channel.IsNotNull())
                {
                    path += Channel.ChannelNumberUI + "/";
                }
                if (Measurement.IsNotNull())
                {
                    path += Measurement.DisplayName;
                }

                return path;
            }
        }


        /// <summary>
        /// The criteria argument is not used for filtering. The base string is always requested
        /// with an empty criteria, and this view's terms are appended after a space.
        /// </summary>
        public override string ToSearchString(string criteria)
        {
            var searchValue = string.Empty;
            // If reading a related record throws, the exception is logged and the terms gathered
            // so far are still returned.
            try
            {
                if (Measurement.IsNotNull())
                {
                    var measName = this.Measurement.Name;
                    searchValue += measName + " ";
                }

                if (Channel.IsNotNull() && Channel.Meta.IsNotNull())
                {
                    var channelName = Channel.Meta.ToString();
                    var channelSerial = Channel.Name;
                    searchValue += channelName + " ";
                    searchValue += channelSerial + " ";
                }

                // Train and case tags are added only as a pair, so a view with just one of them
                // contributes neither.
                if (this.Train.IsNotNull() && this.Case.IsNotNull())
                {
                    var train = this.Train.TagName;
                    var @case = this.Case.TagName;

                    searchValue += train + " ";
                    searchValue += @case + " ";
                }
            }
            catch (Exception e)
            {
                e.Log(e.Message);
            }
            return base.ToSearchString("") + " " + searchValue;
        }

        /// <summary>
        /// Follows the same pattern as NamePath but uses the module and channel names instead of
        /// slot and channel numbers.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public override string DisplayName
        {
            get
            {
                var display = "";
                if (Module.IsNotNull())
                {
                    display += Module.Name + "/";
                }
                if (Channel.IsNotNull())
                {
                    display += Channel.Name + "/";
                }
                if (Measurement.IsNotNull())
                {
                    display += Measurement.DisplayName;
                }
                return display;
            }
        }

        public override string DisplayPath
        {
            get
            {
                // Both slashes are always written, so a missing module gives "/Ch1/Vel". Only a
                // missing measurement switches to the translated "Empty" text.
                if (this.Measurement != null)
                {
                    var slot = Module != null ? Module.SlotNumberUI.ToString() : string.Empty;
                    var chan = Channel != null ? Channel.DisplayName : string.Empty;
                    return slot + "/" + chan + "/" + this.Measurement.DisplayName;
                }
                else
                {
                    return "Empty".Translate();
                }
            }
            set { this.displayPath = value; }
        }

        /// <summary>
        /// This is DisplayName plus the MeasurementType description in parentheses, for example
        /// "M1/Ch1/Vel (Velocity)". The description is added only when the measurement's Meta is a
        /// MeasurementType.
        /// </summary>
        public override string DesignName
        {
            get
            {
                var display = "";
                if (Module.IsNotNull())
                {
                    display += Module.Name + "/";
                }
                if (Channel.IsNotNull())
                {
                    display += Channel.Name + "/";
                }
                if (Measurement.IsNotNull())
                {
                    display += Measurement.DisplayName;

                    if (this.Measurement.Meta is MeasurementType)
                    {
                        display = display + " (" + (this.Measurement.Meta as MeasurementType).Description + ")";
                    }
                }

                return display;
            }
            set { }
        }

        #region Data Members

        /// <summary>
        /// Every persisted property stores through Set with its own property name. The wire keys
        /// run from 1 to 16, with 7 not used in this class.
        /// </summary>
        [DataMember, ProtoMember(1)]
        public Measurement Measurement
        {
            get { return measurement; }
            set { Set(ref measurement, value, nameof(Measurement)); }
        }

        private Measurement measurement;
        private string displayPath;

        [DataMember, ProtoMember(2)]
        public Channel Channel
        {
            get { return channel; }
            set { Set(ref channel, value, nameof(Channel)); }
        }

        private Channel channel;

        [DataMember, ProtoMember(3)]
        public SetPoint Alert
        {
            get { return alert; }
            set { Set(ref alert, value, nameof(Alert)); }
        }

        private SetPoint alert;

        [DataMember, ProtoMember(4)]
        public SetPoint Danger
        {
            get { return danger; }
            set { Set(ref danger, value, nameof(Danger)); }
        }

        private SetPoint danger;

        [DataMember, ProtoMember(5)]
        public Module Module
        {
            get { return module; }
            set { Set(ref module, value, nameof(Module)); }
        }

        private Module module;

        [DataMember, ProtoMember(6)]
        public BandPass BandPass
        {
            get { return bandPass; }
            set { Set(ref bandPass, value, nameof(BandPass)); }
        }

        private BandPass bandPass;

        /// <summary>
        /// Derived from BandPass; the setter discards its value. The three ignore attributes keep
        /// the property out of data-contract, protobuf and SubSonic schema handling.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool HasBandPass { get { return this.BandPass != null; } set { } }

        [DataMember, ProtoMember(8)]
        public NX NX
        {
            get { return nx; }
            set { Set(ref nx, value, nameof(NX)); }
        }

        private NX nx;

        /// <summary>
        /// Derived from NX in the same way HasBandPass is derived from BandPass, and assigning it
        /// has no effect.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        [UsedImplicitly]
        public bool EnableNX { get { return NX.IsNotNull(); } set { } }

        [DataMember, ProtoMember(9)]
        public Tag Train
        {
            get { return train; }
            set { Set(ref train, value, nameof(Train)); }
        }

        private Tag train;

        /// <summary>
        /// The backing field carries an underscore because case is a C# keyword.
        /// </summary>
        [DataMember, ProtoMember(10)]
        public Tag Case
        {
            get { return _case; }
            set { Set(ref _case, value, nameof(Case)); }
        }
        private Tag _case;

        /// <summary>
        /// When true, All loads the Tag table and fills Train and Case for every view that has a
        /// channel. ConvertFrom never fills them.
        /// </summary>
        [DataMember, ProtoMember(11)]
        public bool AddTags
        {
            get { return addTags; }
            set { Set(ref addTags, value, nameof(AddTags)); }
        }

        private bool addTags;

        [DataMember, ProtoMember(12)]
        public string AddedReferences
        {
            get { return addedReferences; }
            set { Set(ref addedReferences, value, nameof(AddedReferences)); }
        }
        private string addedReferences;

        [DataMember, ProtoMember(13)]
        public WindowSpan Window
        {
            get { return window; }
            set { Set(ref window, value, nameof(Window)); }
        }
        private WindowSpan window;

        [DataMember, ProtoMember(14)]
        public TrackingFilter TrackingFilter
        {
            get { return trackingFilter; }
            set { Set(ref trackingFilter, value, nameof(TrackingFilter)); }
        }
        private TrackingFilter trackingFilter;

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        [UsedImplicitly]
        public bool EnableTrackingFilter { get { return TrackingFilter.IsNotNull(); } set { } }

        #endregion

        /// <summary>
        /// The list puts this view first, followed by its related records in a fixed order. Module,
        /// Train and Case are not included here, although GetQuery's child list does include Train
        /// and Case.
        /// </summary>
        public override IList<Record> GetItems()
        {
            return new List<Record>() { this }.Append(this.Measurement)
                                              .Append(this.Channel)
                                              .Append(this.Alert)
                                              .Append(this.Danger)
                                              .Append(this.BandPass)
                                              .Append(this.NX)
                                              .Append(this.Window)
                                              .Append(this.TrackingFilter)
                                              .Append(this.Waveform)
                                              .Append(this.Segment);
        }

        /// <summary>
        /// Measurement is passed as the record type, and All is passed as the bulk loader. The
        /// lambda names the child records of a view, and ConvertFrom turns a single record into a
        /// view.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<MeasurementRecordView>(
                    this,
                    typeof(Measurement),
                    All,
                    view => new List<Record>()
                                {
                                        view.Channel,
                                        view.Measurement,
                                        view.Danger,
                                        view.Alert,
                                        view.BandPass,
                                        view.NX,
                                        view.Window,
                                        view.TrackingFilter,
                                        view.Waveform,
                                        view.Segment,
                                        view.Train,
                                        view.Case,
                                },
                    (repo, rec) => MeasurementRecordView.ConvertFrom(repo, rec));
        }

        /// <summary>
        /// Each table is read once and indexed in memory, so building all views avoids the
        /// per-measurement queries that ConvertFrom makes.
        /// </summary>
        private IEnumerable<MeasurementRecordView> All(IRepository repo)
        {
            // Band passes are keyed by measurement id through the indexer, so when a measurement
            // has several band passes the last one read wins.
            var bandpassList = repo.All<BandPass>().Select(b => b).ToList();
            var bandpasses = new Dictionary<Guid, BandPass>();
            foreach (var  bp in bandpassList)
            {
                bandpasses[bp.MeasurementId] = bp;
            }
           
            // ToDictionary throws ArgumentException on a duplicate key. This means two windows, or
            // two tracking filters, for the same measurement make the whole load fail.
            var modules = repo.All<Module>().ToList().ToDictionary(x => x.Id, x => x);
            var windows = repo.All<WindowSpan>().ToDictionary(x => x.MeasurementId, x => x);

            var nxs = repo.All<NX>().ToList();
            var nxByAmpId = new Dictionary<Guid, NX>();
            foreach (var nx in nxs)
            {
                nxByAmpId[nx.AmplitudeId] = nx;
            }
            // A HasPhase relationship makes its child share the parent's NX. For example, if an NX
            // has AmplitudeId A and a relationship has parent A and child P, then P is mapped to
            // that same NX.
            var relationships = repo.All<Relationship>().Where((r, s) => r.TypeId == Relationship.HasPhase).ToList();
            foreach (var rel in relationships)
            {
                if (nxByAmpId.TryGetValue(rel.ParentId, out var nx))
                {
                    nxByAmpId[rel.ChildId] = nx;
                }
            }

            var trackingFilters = repo.All<TrackingFilter>().ToDictionary(x => x.MeasurementId, x => x);

            var channels = repo.All<Channel>().ToList().ToDictionary(x => x.Id, x => x);
            var alerts = repo.All<SetPoint>().ToList().ToDictionary(x => x.Id, x => x);
            // The tags dictionary stays null unless AddTags is set. Its only use, further down, is
            // guarded by the same flag.
            Dictionary<Tuple<int, Guid>, Tag> tags = null;
            if (AddTags)
            {
                // Tags are keyed by the pair of tag type and source id, so two tags with the same
                // pair throw here.
                tags = repo.All<Tag>().ToList().ToDictionary(t => Tuple.Create(t.TagTypeId, t.SourceId), t => t);
            }

            // Waveforms and segments stay as lists and are searched once per measurement. The
            // first match wins, and the cost grows with measurements multiplied by waveforms.
            var waveforms = repo.All<Waveform>().ToList();
            var measurements = repo.All<Measurement>().ToList();
            var segments = repo.All<SegmentRange>().ToList();

            var views = new Dictionary<Guid, MeasurementRecordView>();

            foreach (var meas in measurements)
            {
                // The view takes the measurement's Id, so views and measurements share ids. A
                // missing related record leaves its property at the default value.
                var view = new MeasurementRecordView()
                {
                    Id = meas.Id,
                    Measurement = meas,
                    Channel = channels.LookUpOrDefault(meas.ChannelId),
                    BandPass = bandpasses.LookUpOrDefault(meas.Id),
                    NX = nxByAmpId.LookUpOrDefault(meas.Id),
                    Window = windows.LookUpOrDefault(meas.Id),
                    TrackingFilter = trackingFilters.LookUpOrDefault(meas.Id),
                    Waveform = waveforms.FirstOrDefault(wf => wf.MeasurementId == meas.Id),
                    Segment = segments.FirstOrDefault(s => s.MeasurementId == meas.Id)
                };

                // Tag type 0 fills Train and tag type 1 fills Case, both looked up by channel id.
                // TryGetValue leaves the value null when no tag exists.
                if (AddTags && view.Channel.IsNotNull())
                {
                    tags.TryGetValue(Tuple.Create(0, view.Channel.Id), out var train);
                    tags.TryGetValue(Tuple.Create(1, view.Channel.Id), out var @case);
                    view.Train = train;
                    view.Case = @case;
                }

                // The module is reached only through the channel's ModuleId, so a view without a
                // channel never gets a module.
                Module m;
                if (view.Channel.IsNotNull() && modules.TryGetValue(view.Channel.ModuleId, out m))
                {
                    view.Module = m;
                }

                // Add throws if two measurements share an id.
                views.Add(meas.Id, view);
            }

            // Set points attach to views by MeasurementId. The Severity value chooses between
            // Alert and Danger, and set points of any other severity, or for unknown measurements,
            // are skipped. A later set point of the same severity replaces an earlier one.
            foreach (var bp in alerts.Values)
            {   
                if (views.TryGetValue(bp.MeasurementId, out var view))
                {
                    if (bp.Severity == Severity.AlertSeverity)
                    {
                        view.Alert = bp;
                    }
                    else if (bp.Severity == Severity.DangerSeverity)
                    {
                        view.Danger = bp;
                    }
                }                
            }

            // Whether to filter and sort is decided by the first view in dictionary order alone.
            // If that view has a module, views missing a module, channel or measurement are
            // dropped, and the rest are ordered by slot, then channel number, then measurement
            // name. Otherwise all views come back unfiltered and in insertion order.
            if (views.Values.Count > 0 && views.Values.First().Module.IsNotNull())
            {
                return views.Values.Where(r => r.Module.IsNotNull() && r.Channel.IsNotNull() && r.Measurement.IsNotNull())
                        .OrderBy(r => r.Module.SlotNumber)
                        .ThenBy(r => r.Channel.Number)
                        .ThenBy(r => r.Measurement.Name);
            }

            return views.Values;

        }

        /// <summary>
        /// Builds one view from a single measurement, querying the repository separately for each
        /// related record. When duplicates exist, the first match is taken.
        /// </summary>
        public static MeasurementRecordView ConvertFrom(
            IRepository repo,
            Record rec)
        {
            var meas = rec as Measurement;
            // A record that is not a Measurement, including null, ends here with an explicit
            // NullReferenceException.
            if (meas.IsNull())
            {
                throw new NullReferenceException();
            }

            Module module = null;
            var channel = repo.Single<Channel>(meas.ChannelId);
            if (channel.IsNotNull())
            {
                module = repo.Single<Module>(channel.ModuleId);
            }

            // This query is deferred and is enumerated twice below, once for Alert and once for
            // Danger. Matching here uses SeverityId against SetPointSeverityType, whereas All
            // compares Severity.
            var alerts = repo.All<SetPoint>().Where(x => x.MeasurementId == meas.Id);
            var phaseRelationship = repo.All<Relationship>()
                .FirstOrDefault(r => r.ChildId == meas.Id && r.TypeId == Relationship.HasPhase);

            // The measurement's own NX is preferred. Only when it has none does the code fall back
            // to the NX of its HasPhase parent, mirroring the mapping that All builds.
            var nx = repo.All<NX>().FirstOrDefault(n => n.AmplitudeId == meas.Id);
            if (nx == null && phaseRelationship != null)
            {
                nx = repo.All<NX>().FirstOrDefault(n => n.AmplitudeId == phaseRelationship.ParentId);
            }

            return new MeasurementRecordView()
            {
                Id = meas.Id,
                Measurement = meas,
                Module = module,
                Channel = channel,
                BandPass = repo.All<BandPass>().FirstOrDefault(bp => bp.MeasurementId == meas.Id),
                NX = nx,
                Window = repo.All<WindowSpan>().FirstOrDefault(ws => ws.MeasurementId == meas.Id),
                Waveform = repo.All<Waveform>().FirstOrDefault(wf => wf.MeasurementId == meas.Id),
                Segment = repo.All<SegmentRange>().FirstOrDefault(s => s.MeasurementId == meas.Id),
                TrackingFilter = repo.All<TrackingFilter>().FirstOrDefault(tf => tf.MeasurementId == meas.Id),
                Alert = alerts.FirstOrDefault(x => x.SeverityId == (int)SetPointSeverityType.Alert),
                Danger = alerts.FirstOrDefault(x => x.SeverityId == (int)SetPointSeverityType.Danger)
            };
        }


        #region NEEDED FOR IMPORT
        /// <summary>
        /// Both loaders fill the waveform and segment, and they are serialized with the other
        /// members under keys 15 and 16.
        /// </summary>
        [DataMember, ProtoMember(15)]
        public Waveform Waveform { get { return this.waveform; } set { this.Set(ref this.waveform, value, nameof(Waveform)); } }
        private Waveform waveform;

        [DataMember, ProtoMember(16)]
        public SegmentRange Segment { get { return this.segment; } set { this.Set(ref this.segment, value, nameof(Segment)); } }
        private SegmentRange segment;

        /// <summary>
        /// With UseActiveRecord set, the direct cast throws InvalidCastException when the
        /// measurement's Meta is not a MeasurementType. Without it, the property returns an empty
        /// string.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string ViewName { get {
            if (UseActiveRecord)
            {
                return ((MeasurementType)this.Measurement.Meta).ViewName;
            }
            else
            {
                return string.Empty;
            }
            }
        }

        /// <summary>
        /// Pairs each available sample rate with the label that Waveform.GetSpectrumSpan gives for
        /// it, keeping the rate as the second item. Reading it therefore also runs the
        /// AvailableWaveformSampleRates getter and may fill that cache.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public IList<Tuple<string, int>> AvailableFMax
        {
            get
            {
                if (UseActiveRecord)
                {
                    return this.AvailableWaveformSampleRates.Select(t => new Tuple<string, int>(this.Waveform.GetSpectrumSpan(t.Item2), t.Item2)).ToList();
                }
                else
                {
                    return new List<Tuple<string, int>>();
                }
            }
            set { }
        }

        /// <summary>
        /// The list is built at most once per cached value, and only when UseActiveRecord is set,
        /// no list is cached yet and Store is available. Synchronous measurements copy the
        /// waveform's own rates, while other measurements get a fixed list. The adjustment that
        /// follows runs on every read.
        /// </summary>
        public IList<Tuple<string, int>> AvailableWaveformSampleRates
        {
            get
            {
                if (UseActiveRecord && availableWaveformSampleRates == null && Store != null)
                {
                    if (((MeasurementType)this.Measurement.Meta).IsSynchronous)
                    {
                        this.availableWaveformSampleRates = this.Waveform.AvailableWaveformSampleRate.ToList();
                    }
                    else
                    {
                        // The translated names are computed when the list is built and then stay
                        // in the cache until a null is assigned through the setter.
                        this.availableWaveformSampleRates = new List<Tuple<string, int>>() 
                        { 
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate64.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate64),
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate128.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate128),
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate256.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate256),
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate512.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate512),
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate1280.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate1280),
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate2560.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate2560),
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate5120.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate5120),
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate12_8K.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate12_8K),
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate25_6K.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate25_6K),
                            new Tuple<string, int>(WaveformSampleRate_Async.SampleRate51_2K.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate51_2K),
                        };
                        // The extra 102.4K async rate is offered only for modules with this
                        // capability id. The backing field module is read directly, and a null
                        // module gets no extra rate.
                        if (module.IsNotNull() && module.CapabilityId == ConfigurationRetrieve.UMM_HS_CAPABILITY_ID)
                        {
                            this.availableWaveformSampleRates.Add(new Tuple<string, int>(WaveformSampleRate_Async.SampleRate102_4K.Name().Translate(), (int)WaveformSampleRate_Async.SampleRate102_4K));
                        }
                    }
                }
                // For synchronous measurements, the shared extra rates are reconciled on each
                // read. For example, a channel tied as checked below gains ("512", 512) and
                // ("1024", 1024) if equal tuples are missing. Otherwise any extra rate that the
                // waveform itself does not offer is removed again.
                if (UseActiveRecord && this.availableWaveformSampleRates.IsNotNull()
                    && ((MeasurementType)this.Measurement.Meta).IsSynchronous)
                {
					if (Channel.IsVibrationChannelAssociatedWithRecip(Store, this.Channel))
                    {
                        foreach (Tuple<string, int> sampleRate in RecipAdditionalSampleRates)
                        {
                            if (!this.availableWaveformSampleRates.Contains(sampleRate))
                            {
                                this.availableWaveformSampleRates.Add(sampleRate);
                            }
                        }
                    }
                    else
                    {
                        foreach (Tuple<string, int> sampleRate in RecipAdditionalSampleRates)
                        {
                            if (this.availableWaveformSampleRates.Contains(sampleRate) && !this.Waveform.AvailableWaveformSampleRate.ToList().Contains(sampleRate))
                            {
                                this.availableWaveformSampleRates.Remove(sampleRate);
                            }
                        }
                    }
                }
                return this.availableWaveformSampleRates;
            }
            // Assigning null clears the cache, so the next read rebuilds the list as long as the
            // getter's conditions hold.
            set
            {
                this.Set(ref this.availableWaveformSampleRates, value, nameof(AvailableWaveformSampleRates));
            }
        }

        /// <summary>
        /// This is the cache behind AvailableWaveformSampleRates and is excluded from data-contract
        /// serialization.
        /// </summary>
        [IgnoreDataMember]
		private IList<Tuple<string, int>> availableWaveformSampleRates;

        /// <summary>
        /// Every read queries the Templates store again. The getter never reads back the value that
        /// the setter passes to Cache.
        /// </summary>
        [IgnoreDataMember]
        public IEnumerable<ChannelTemplateRecord> AvailableChannelTemplates
        {
            get
            {
                return Normevex.Core.Client.Helpers.All.AllStores[Stores.Templates].All<ChannelTemplateRecord>(new ChannelTemplateRecord());
            }
            set
            {
                this.Cache(value);
            }
        }

        /// <summary>
        /// Falls back to the channel's display name and switches to the name of the template whose
        /// Id equals Channel.TemplateId, if one exists. Each read enumerates all templates, and a
        /// null Channel throws here.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string ChannelTypeName
        {
            get
            {
                string channelTypeName = this.Channel.DisplayName;
                ChannelTemplateRecord template = this.AvailableChannelTemplates.FirstOrDefault(x => x.Id == this.Channel.TemplateId);
                if (template.IsNotNull())
                {
                    channelTypeName = template.Name;
                }
                return channelTypeName;
            }
        }

        #endregion

        /// <summary>
        /// The object initializers in All and ConvertFrom construct views through this
        /// parameterless constructor.
        /// </summary>
        public MeasurementRecordView()
        {
        }
    }
}
