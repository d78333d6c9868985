/*
 * Holds one chart as a stored, change-notifying record: its kind bits, flag bits, cursor mode,
 * auto-scale mode and grid cell, plus its containers, traces, scales and relationships in one flat
 * PlotComponents list, with containers also kept in a separate Containers collection.
 * UpdateComponents matches an incoming record set against that list by Id, using typed Add and
 * Remove overloads that rely on the generic AppendComponents and RemoveComponents. GetBranch and
 * AppendComponents(repository) gather the same graph from storage by following PlotId,
 * ContainerId, ParentId and ScaleId links. Time-series updates pass through UpdateData to each
 * container, and LoadingData and Error summarize the result for the view. Merge gives this plot
 * the Ids of an older, equivalent plot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using Setpoint.Core.Domain.CMS;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// Serialized three ways: DataContract members, protobuf members by ProtoMember number, and
    /// SubSonic persistence for every member not marked SubSonicIgnore.
    /// </summary>
    [Serializable]
    [ProtoContract]
    [DataContract]
    public class Plot : Record, IObjectIndexer, INavigable, IParent, IAssetParent, IChild2, IChild3, INamed, IDescribed, INameId
    {
        /// <summary>
        /// Supplies the query object for this record type by wrapping this instance in a
        /// RecordQuery of Plot.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Plot>(this);
        }

        /// <summary>
        /// The parameterless constructor runs first, so Id, the half-plot flag and the Single
        /// cursor are already set. The kind bit is then OR-ed into Types, and Single is set again,
        /// which still leaves exactly the Single cursor.
        /// </summary>
        public Plot(PlotTypes type) : this()
        {
            Types |= (int)type;
            Single = true;
        }
        /// <summary>
        /// Raw PlotFlags bits, exposed in typed form through Flag.
        /// </summary>
        private int flagId;
        private bool isHalfPlot;
        /// <summary>
        /// A CursorTypes value stored as int: at most one cursor kind plus an optional Bearings
        /// bit, as enforced by the SpectralCursors setter.
        /// </summary>
        private int spectralCursors;
        private int sampleCount;
        private bool active;
        /// <summary>
        /// PlotTypes bits: a base kind plus modifier bits such as Filtered or Full. Type and
        /// FullPlotType read these bits in two different ways.
        /// </summary>
        private int types;
        private double x;
        private double y;
        private double width;
        private double height;
        private bool loadingData;
        /// <summary>
        /// Left null here. The PlotComponents getter creates it on first read, so code should use
        /// the property rather than this field.
        /// </summary>
        private ObservableCollection<Record> plotComponents;
        private CompressorMapScanTime compressorMapScanTime = CompressorMapScanTime.OneSecond;
        private string title = string.Empty;
        private string assetPath = string.Empty;
        /// <summary>
        /// Typed asset Id. AssetIdRaw is its serialized form.
        /// </summary>
        private Guid<IAsset> assetId = Guid<IAsset>.Empty;
        private bool allowSampleCountChange = true;
        private Guid locationId = Guid.Empty;
        private string description = string.Empty;
        private string nameId = string.Empty;
        private string notes = "";

        private ObservableCollection<Container> dataContainers = new ObservableCollection<Container>();
        private ObservableCollection<Plot> plots = new ObservableCollection<Plot>();

        /// <summary>
        /// Each new plot gets a fresh random Id and starts with the Single cursor and sample-count
        /// changes allowed.
        /// </summary>
        public Plot()
        {
            IsHalfPlot = false;
            AllowSampleCountChange = true;
            Id = Guid.NewGuid();
            Single = true;
        }

        /// <summary>
        /// Matches this plot against an incoming set of records by Id. Records not held here are
        /// appended, held components missing from updates are removed, and matching scales, traces
        /// and containers are updated in place. A Plot record carrying this plot's own Id supplies
        /// the kind, half-plot flag, flag, title and asset path. Returns true, after invalidating
        /// the containers, when anything counted as a change; in-place scale and container updates
        /// alone do not count. An empty list removes every component.
        /// </summary>
        public bool UpdateComponents(List<Record> updates)
        {
            //Identify those components which are in a MemberPlot but not in the master plot
            IList<Record> plotAppends = updates.Where(update => PlotComponents.All(existing => existing.Id != update.Id)).ToList();
            // Example: components {A,B} and updates {B,C} give appends {C} and removals {A}, while
            // B is updated in place.
            IList<Record> plotRemovals = PlotComponents.Where(existing => updates.All(update => existing.Id != update.Id)).ToList();

            bool traceUpdated = false;

            // Only records already held as components are updated in place; new records arrive
            // later through Add.
            var containers = updates.OfType<Container>().Where(container => ContainerPlotComponents.Any(c => c.Id == container.Id)).ToList();
            var traces = updates.OfType<Trace>().Where(trace => Traces.Any(t => t.Id == trace.Id)).OrderBy(t => t.SortKey).ToList();

            foreach (var updatedScale in updates.OfType<Scale>().Where(scale => Scales.Any(s => s.Id == scale.Id)).ToList())
            {
                var s = Scales.FirstOrDefault(t => t.Id == updatedScale.Id);
                if (s != null)
                {
                    s.Update(updatedScale);
                }
            }

            foreach (var updatedTrace in traces)
            {
                var t = Traces.FirstOrDefault(t1 => t1.Id == updatedTrace.Id);
                if (t != null)
                {
                    // A trace update counts as a change only when its asset path or description
                    // differs. Other fields are copied by Update without affecting the result.
                    traceUpdated = traceUpdated || t.AssetPath != updatedTrace.AssetPath || t.Description != updatedTrace.Description;
                    t.Update(updatedTrace);
                }
            }

            foreach (var updatedContainer in containers)
            {
                var c = ContainerPlotComponents.FirstOrDefault(c1 => c1.Id == updatedContainer.Id);
                if (c.IsNotNull())
                {
                    c.Update(updatedContainer);
                }
            }

            // Removals run before additions, grouped by type: containers (with their traces and
            // relationships), then traces, scales and relationships. Each overload skips items not
            // currently held.
            bool containerRemoved = Remove(plotRemovals.OfType<Container>().ToList());
            bool traceRemoved = Remove(plotRemovals.OfType<Trace>().ToList());
            bool scaleRemoved = Remove(plotRemovals.OfType<Scale>().ToList());
            bool relationshipRemoved = Remove(plotRemovals.OfType<Relationship>().ToList());

            // Containers are added before traces, and traces before relationships. This order
            // matters because Add for traces needs the container among the components, and Add for
            // relationships needs the parent trace.
            bool containerAdded = Add(plotAppends.OfType<Container>().ToList());
            bool traceAdded = Add(plotAppends.OfType<Trace>().ToList());
            bool scaleAdded = Add(plotAppends.OfType<Scale>().ToList());
            bool relationshipAdded = Add(plotAppends.OfType<Relationship>().ToList());

            bool removed = containerRemoved || traceRemoved || scaleRemoved || relationshipRemoved;

            var hasChanges = containerAdded || traceAdded || scaleAdded || relationshipAdded || removed ||
                             traceUpdated;

            // This plot's own record may be among the updates. Its header fields overwrite these,
            // and a difference in kind, half-plot flag, flag or title counts as a change. The
            // asset path is copied but not compared.
            var fromPlot = updates.OfType<Plot>().FirstOrDefault(p => p.Id == Id);
            if (fromPlot.IsNotNull())
            {
                hasChanges = hasChanges || Types != fromPlot.Types || IsHalfPlot != fromPlot.IsHalfPlot || Flag != fromPlot.Flag ||
                             fromPlot.Title != Title;
                Types = fromPlot.Types;
                this.IsHalfPlot = fromPlot.IsHalfPlot;
                this.Flag = fromPlot.Flag;
                Title = fromPlot.Title;
                AssetPath = fromPlot.assetPath;
            }

            if (hasChanges)
            {
                // Containers are invalidated, and the Error and indexer bindings refreshed, only
                // when something changed.
                InvalidatePlotComponents();
            }

            return hasChanges;
        }
        /// <summary>
        /// Adds relationships not yet held, but only those whose ParentId names a trace among the
        /// components. Each accepted relationship goes into that trace's Relationships and then
        /// into PlotComponents. Relationships with no such trace are dropped without error. Returns
        /// whether any relationship was accepted.
        /// </summary>
        public bool Add(List<Relationship> relationships)
        {
            var relationshipsToAppend = new List<Record>();
            foreach (var rel in relationships)
            {
                if (Relationships.All(myRel => myRel.Id != rel.Id))
                {
                    var trace = Traces.FirstOrDefault(t => t.Id == rel.ParentId);
                    if (trace.IsNotNull())
                    {
                        trace.Relationships.Add(rel);
                        relationshipsToAppend.Add(rel);
                    }
                }
            }

            AppendComponents(PlotComponents, relationshipsToAppend);
            return relationshipsToAppend.Count > 0;
        }

        /// <summary>
        /// Mirror of the relationship Add. Each held relationship is removed from its parent trace
        /// and from PlotComponents; one whose trace is not held stays where it is. Returns whether
        /// any relationship was removed.
        /// </summary>
        public bool Remove(List<Relationship> relationships)
        {
            var relationshipsToRemove = new List<Record>();
            foreach (var rel in relationships)
            {
                if (Relationships.Any(myRel => myRel.Id == rel.Id))
                {
                    var trace = Traces.FirstOrDefault(t => t.Id == rel.ParentId);
                    if (trace.IsNotNull())
                    {
                        trace.Relationships.Remove(rel);
                        relationshipsToRemove.Add(rel);
                    }
                }
            }
            RemoveComponents(PlotComponents, relationshipsToRemove);
            return relationshipsToRemove.Count > 0;
        }

        /// <summary>
        /// Handles unknown traces in SortKey order. Each trace is added to the container component
        /// whose Id equals its ContainerId, through UI.Update, and is then queued with its
        /// relationships for PlotComponents. Traces with no matching container component are
        /// skipped. Returns whether any trace was queued.
        /// </summary>
        public bool Add(List<Trace> traces)
        {
            List<Record> relationshipsToAppend = new List<Record>();
            foreach (var trace in traces.OrderBy(t => t.SortKey))
            {
                if (Traces.All(t => t.Id != trace.Id))
                {
                    var containerExisting = ContainerPlotComponents.FirstOrDefault(cont => cont.Id == trace.ContainerId);
                    if (containerExisting.IsNotNull())
                    {
                        UI.Update(() => containerExisting.Traces.Add(trace));
                        relationshipsToAppend.Add(trace);
                        relationshipsToAppend.Append(trace.Relationships);
                    }
                }
            }

            AppendComponents(PlotComponents, relationshipsToAppend);
            return relationshipsToAppend.Count > 0;
        }

        /// <summary>
        /// Mirror of the trace Add. Each held trace is removed from its container through UI.Update
        /// and from PlotComponents, along with whatever its relationships add to the batch. A trace
        /// whose container is not a component stays.
        /// </summary>
        public bool Remove(List<Trace> traces)
        {
            var relationshipsToRemove = new List<Record>();
            foreach (var trace in traces)
            {
                if (Traces.Any(t => t.Id == trace.Id))
                {
                    var containerExisting = ContainerPlotComponents.FirstOrDefault(cont => cont.Id == trace.ContainerId);
                    if (containerExisting.IsNotNull())
                    {
                        UI.Update(() => containerExisting.Traces.Remove(trace));
                        relationshipsToRemove.Add(trace);
                        relationshipsToRemove.Append(trace.Relationships);
                    }
                }
            }
            RemoveComponents(PlotComponents, relationshipsToRemove);
            return relationshipsToRemove.Count > 0;
        }

        /// <summary>
        /// Scales need no parent, so any scale whose Id is not among the components is appended.
        /// Returns whether any scale was appended.
        /// </summary>
        public bool Add(List<Scale> scales)
        {
            var scalesToAppend = new List<Record>();
            foreach (var scale in scales)
            {
                if (Scales.All(t => t.Id != scale.Id))
                {
                    scalesToAppend.Add(scale);
                }
            }
            AppendComponents(PlotComponents, scalesToAppend);
            return scalesToAppend.Count > 0;
        }

        /// <summary>
        /// Removes the held scales matched by Id and returns whether any were removed.
        /// </summary>
        public bool Remove(List<Scale> scales)
        {
            var scalesToRemove = new List<Record>();
            foreach (var scale in scales)
            {
                if (Scales.Any(t => t.Id == scale.Id))
                {
                    scalesToRemove.Add(scale);
                }
            }
            RemoveComponents(PlotComponents, scalesToRemove);
            return scalesToRemove.Count > 0;
        }

        /// <summary>
        /// Accepts only containers whose PlotId equals this plot's Id and which are not yet in
        /// Containers. Membership is checked against Containers, not PlotComponents, so the two
        /// lists must stay in step. Both list updates run through UI.Update.
        /// </summary>
        public bool Add(List<Container> containers)
        {
            var plotComponentAppends = new List<Record>();
            var myContainers = containers
                .Where(c => c.PlotId == Id)
                .ToList();
            foreach (var containerToAdd in myContainers)
            {
                if (!Containers.Any(c => c.Id == containerToAdd.Id))
                {
                    plotComponentAppends.Add(containerToAdd);

                    foreach (var trace in containerToAdd.Traces)
                    {
                        plotComponentAppends.Append(trace);
                        plotComponentAppends.Append(trace.Relationships);
                    }
                }
            }

            // Only Container items go into Containers. The whole batch goes into PlotComponents,
            // where AppendComponents skips Ids already present.
            UI.Update(() => AppendComponents(Containers,
                plotComponentAppends.OfType<Container>().ToList()));
            UI.Update(() => AppendComponents(PlotComponents, plotComponentAppends));

            return plotComponentAppends.Count > 0;
        }

        /// <summary>
        /// Mirror of the container Add. For each owned container present in Containers, the
        /// container, its traces and every relationship of those traces are removed from
        /// PlotComponents, and the container is removed from Containers. Both removals run through
        /// UI.Update.
        /// </summary>
        public bool Remove(List<Container> containers)
        {
            var plotComponentRemovals = new List<Record>();
            var myContainers = containers
                .Where(cont => cont.PlotId == Id)
                .ToList();
            foreach (var containerToRemove in myContainers)
            {
                if (Containers.Any(c => c.Id == containerToRemove.Id))
                {
                    plotComponentRemovals.Add(containerToRemove);
                    foreach (var trace in containerToRemove.Traces)
                    {
                        plotComponentRemovals.Add(trace);
                        foreach (var r in trace.Relationships)
                        {
                            plotComponentRemovals.Add(r);
                        }
                    }
                }
            }
            UI.Update(() => RemoveComponents(Containers,
                plotComponentRemovals.OfType<Container>().ToList()));
            UI.Update(() => RemoveComponents(PlotComponents, plotComponentRemovals));

            return plotComponentRemovals.Count > 0;
        }

        /// <summary>
        /// For each item, removes the first list entry with the same Id. The entry removed is the
        /// list's own object, which need not be the instance passed in. Items with no match are
        /// ignored, and repeated items do no harm.
        /// </summary>
        public void RemoveComponents<T>(IList<T> listToUpdate, IList<T> components) where T : Record
        {
            foreach (var item in components)
            {
                if (listToUpdate.Any(comp => comp.Id == item.Id))
                {
                    var toRemove = listToUpdate.First(comp => comp.Id == item.Id);
                    listToUpdate.Remove(toRemove);
                }
            }
        }

        /// <summary>
        /// Appends each item whose Id is not already in the list, so a repeat within the batch is
        /// added once. An existing entry is kept and is not replaced by the newer instance.
        /// </summary>
        public void AppendComponents<T>(IList<T> listToUpdate, IList<T> components) where T : Record
        {
            foreach (var item in components)
            {
                if (!listToUpdate.Any(comp => comp.Id == item.Id))
                {
                    listToUpdate.Add(item);
                }
            }
        }

        /// <summary>
        /// Returns the stored branch: every component found by AppendComponents(repository),
        /// followed by the stored plot itself as the last entry. It uses the repository's copy of
        /// the plot, not this instance. Returns an empty list when the repository holds no plot
        /// with this Id.
        /// </summary>
        public override IList<Record> GetBranch(IRepository repository)
        {
            var branch = new List<Record>();
            var thisPlot = repository.Single<Plot>(Id);
            if (thisPlot != null)
            {
                branch.Append(AppendComponents(repository)).Append(thisPlot);
            }

            return branch;
        }
        /// <summary>
        /// Loads components by their links in the repository, not from PlotComponents. These are
        /// containers whose PlotId is this Id, traces whose ContainerId is one of those containers,
        /// relationships whose ParentId is one of those traces, and scales named by a trace's or
        /// container's ScaleId. Every trace, relationship and scale is read and then filtered in
        /// memory. ToDictionary throws if two containers, traces or scales share an Id.
        /// </summary>
        public IEnumerable<Record> AppendComponents(IRepository repository)
        {
            var allRecords = new List<Record>();
            var myContainers =
                repository.All<Container>().Where(c => c.PlotId == Id).ToDictionary(c => c.Id, c => c);
            allRecords.Append(myContainers.Values);

            var allTraces = repository.All<Trace>().ToList();
            var allRelationships = repository.All<Relationship>().ToList();
            var allScales = repository.All<Scale>().ToDictionary(s => s.Id, s => s);

            var myTraces = allTraces.Where(t => myContainers.ContainsKey(t.ContainerId)).ToDictionary(t => t.Id, t => t);
            allRecords.Append(myTraces.Values);

            var myRelationships = allRelationships.Where(r => myTraces.ContainsKey(r.ParentId)).ToList();
            allRecords.Append(myRelationships);

            // A ScaleId that names no stored scale is dropped here. Repeats, such as two traces on
            // the same scale, are collapsed by the final Distinct.
            var myScales = myTraces.Values.Select(t => t.ScaleId)
                .Concat(myContainers.Values.Select(c => c.ScaleId)).Where(id => allScales.ContainsKey(id))
                .Select(id => allScales[id]);
            allRecords.Append(myScales);

            return allRecords.Distinct();
        }


        /// <summary>
        /// False when any of the six special kind bits is set in the full Types, even when combined
        /// with modifiers; otherwise true.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsBookmarkable
        {
            get
            {
                return (!
                    (this.Types.HasFlag(PlotTypes.SystemEvents) ||
                    this.Types.HasFlag(PlotTypes.ReferenceDataTable) ||
                    this.Types.HasFlag(PlotTypes.AlarmEvents) ||
                    this.Types.HasFlag(PlotTypes.References) ||
                    this.Types.HasFlag(PlotTypes.Magnified) ||
                    this.Types.HasFlag(PlotTypes.Timeline)));
            }
        }

        /// <summary>
        /// Persisted flag bits. A real change refreshes Flag and the four flag views derived from
        /// it; assigning the same value raises nothing.
        /// </summary>
        [DataMember, ProtoMember(1)]
        public int FlagId
        {
            get => flagId;
            set
            {
                if (Set(ref flagId, value))
                {
                    Change(nameof(Flag));
                    Notify(nameof(IsFlagged));
                    Notify(nameof(IsPinned));
                    Notify(nameof(IsFrozen));
                    Notify(nameof(IsFullScreen));
                }
            }
        }

        /// <summary>
        /// Typed view of FlagId. Setting it goes through FlagId's setter and its notifications.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public PlotFlags Flag
        {
            get => (PlotFlags) FlagId;
            set => FlagId = (int) value;
        }

        [DataMember, ProtoMember(2)]
        public bool IsHalfPlot
        {
            get => isHalfPlot;
            set => Set(ref isHalfPlot, value);
        }

        /// <summary>
        /// Accepts at most one cursor kind, optionally with the Bearings bit. The switch ignores
        /// Bearings and checks the rest. A single kind is stored with Bearings kept, and every
        /// cursor view is notified. Nothing left, meaning 0 or Bearings alone, returns without
        /// storing, so the old value stays. A mix such as Harmonic|Sideband throws
        /// ArgumentException.
        /// </summary>
        [DataMember, ProtoMember(16)]
        public int SpectralCursors
        {
            get => spectralCursors;
            set
            {
                switch ((CursorTypes) (value & ~(int) CursorTypes.Bearings))
                {
                    case CursorTypes.Band:
                    case CursorTypes.Difference:
                    case CursorTypes.Harmonic:
                    case CursorTypes.Sideband:
                    case CursorTypes.Simple:
                    case CursorTypes.Single:
                        Set(ref spectralCursors, value);
                        Notify(nameof(Simple));
                        Notify(nameof(Single));
                        Notify(nameof(Harmonic));
                        Notify(nameof(Sideband));
                        Notify(nameof(Difference));
                        Notify(nameof(HasBearings));
                        break;
                    case CursorTypes.None:
                        break;
                    default:
                        throw new ArgumentException("Plot cannot have multiple cursor types at the same time",
                            nameof(value));
                }
            }
        }

        [DataMember, ProtoMember(17)]
        public CompressorMapScanTime CompressorMapScanTime
        {
            get => this.compressorMapScanTime;
            set => this.Set(ref this.compressorMapScanTime, value);
        }

        /// <summary>
        /// Typed view of SpectralCursors; assignments go through its validation.
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public CursorTypes CursorType
        {
            get => (CursorTypes) SpectralCursors;
            set => SpectralCursors = (int) value;
        }

        /// <summary>
        /// Turning a kind on replaces whatever kind was set but keeps Bearings; for example,
        /// Harmonic|Bearings with Sideband turned on becomes Sideband|Bearings. Turning a kind off
        /// clears only that bit. If that leaves no kind, the SpectralCursors setter ignores the
        /// value and the old value stays.
        /// </summary>
        private void ModifyCursorFlag(CursorTypes cursorType, bool newValue)
        {
            if (newValue)
            {
                var current = CursorType & CursorTypes.Bearings;
                CursorType = cursorType | current;
            }
            else
            {
                CursorType &= ~cursorType;
            }
        }

        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool Simple
        {
            get => CursorType.HasFlag(CursorTypes.Simple);
            set => ModifyCursorFlag(CursorTypes.Simple, value);
        }

        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool Single
        {
            get => CursorType.HasFlag(CursorTypes.Single);
            set => ModifyCursorFlag(CursorTypes.Single, value);
        }

        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool Harmonic
        {
            get => CursorType.HasFlag(CursorTypes.Harmonic);
            set { ModifyCursorFlag(CursorTypes.Harmonic, value); }
        }

        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool Sideband
        {
            get => CursorType.HasFlag(CursorTypes.Sideband);
            set
            {
                ModifyCursorFlag(CursorTypes.Sideband, value);
            }
        }

        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool Difference
        {
            get => CursorType.HasFlag(CursorTypes.Difference);
            set
            {
                ModifyCursorFlag(CursorTypes.Difference, value);
            }
        }

        /// <summary>
        /// Bearings is only stored alongside a cursor kind. With no kind set, turning it on has no
        /// effect, because the setter ignores a value whose only bit is Bearings.
        /// </summary>
        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool HasBearings
        {
            get => CursorType.HasFlag(CursorTypes.Bearings);
            set
            {
                if (value)
                {
                    CursorType |= CursorTypes.Bearings;
                }
                else
                {
                    CursorType &= ~CursorTypes.Bearings;
                }
            }
        }

        /// <summary>
        /// Base kind: Types with the Compensated, Full, Filtered and Integrated bits cleared, plus
        /// one further unnamed bit. For example, a filtered, full plot reads as its bare kind here.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public PlotTypes Type => (PlotTypes) (this.types
            & ~(int) PlotTypes.Compensated
            & ~(int) PlotTypes.Full
            & ~(int) PlotTypes.Filtered
            & ~(int) PlotTypes.Integrated
            & ~0x4000000);

        /// <summary>
        /// All of Types, modifier bits included.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public PlotTypes FullPlotType => (PlotTypes) this.types;

        /// <summary>
        /// Tests the base kind. The empty setter discards any assignment.
        /// </summary>
        public bool IsCompressorMap
        {
            get => this.Type.HasFlag(PlotTypes.CompressorMap);
            set { }
        }

        public bool IsDisplacedVolume
        {
            get => this.Type.HasFlag(PlotTypes.RecipDisplacedVolume);
            set { }
        }

        [DataMember, ProtoMember(4)]
        public string Title
        {
            get => title;
            set => Set(ref title, value);
        }

        [DataMember, ProtoMember(5)]
        public string AssetPath
        {
            get => assetPath;
            set => Set(ref assetPath, value);
        }

        /// <summary>
        /// Serialized form of AssetId. Setting it replaces the field directly, without change
        /// notification.
        /// </summary>
        [DataMember, ProtoMember(6)]
        public Guid AssetIdRaw
        {
            get => assetId.RawGuid;
            set => assetId = new Guid<IAsset>(value);
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid<IAsset> AssetId
        {
            get => assetId;
            set => Set(ref assetId, value);
        }

        /// <summary>
        /// Assignments are ignored entirely while AllowSampleCountChange is false. When changes are
        /// allowed, OnSampleCountChange runs only if the value actually changed.
        /// </summary>
        [DataMember, ProtoMember(7)]
        public int SampleCount
        {
            get => sampleCount;
            set
            {
                if (AllowSampleCountChange && Set(ref sampleCount, value))
                {
                    OnSampleCountChange();
                }
            }
        }
        [DataMember, ProtoMember(9)]
        public bool Active
        {
            get => active;
            set => Set(ref active, value);
        }

        /// <summary>
        /// Raw PlotTypes bits. A real change re-raises Type, FullPlotType and the four modifier
        /// views, so bindings on any of them refresh.
        /// </summary>
        [DataMember, ProtoMember(12)]
        public int Types
        {
            get => types;
            set
            {
                if (Set(ref types, value))
                {
                    Notify(nameof(Type));
                    Notify(nameof(FullPlotType));
                    Notify(nameof(IsFiltered));
                    Notify(nameof(IsCompensated));
                    Notify(nameof(IsFull));
                    Notify(nameof(IsIntegrated));
                }
            }
        }
        /// <summary>
        /// Plain property without notification; it gates the SampleCount setter.
        /// </summary>
        [DataMember, ProtoMember(13)]
        public bool AllowSampleCountChange
        {
            get => allowSampleCountChange;
            set => allowSampleCountChange = value;
        }

        /// <summary>
        /// Plain property without notification. It is also exposed as ParentId and is used by
        /// Parent to load the Location.
        /// </summary>
        [DataMember, ProtoMember(14)]
        public Guid LocationId
        {
            get => locationId;
            set => locationId = value;
        }

        [DataMember, ProtoMember(15)]
        public string Description
        {
            get => description;
            set => Set(ref description, value);
        }

        /// <summary>
        /// Read from the first container only. Returns an empty string when there is no container
        /// or the container yields null.
        /// </summary>
        public string GetUnitAndSubUnit()
        {
            var container = Containers.FirstOrDefault();
            return container?.GetUnitAndSubunit() ?? string.Empty;
        }
        private bool autoScale = false;
        /// <summary>
        /// Every assignment, even of the same value, rewrites the field and reapplies the scale
        /// mode to the containers. No change notification is raised.
        /// </summary>
        [DataMember, ProtoMember(101)]
        public bool AutoScale
        {
            get => this.autoScale;
            set
            {
                this.autoScale = value;
                this.UpdateAutoScaleMode();
            }
        }

        /// <summary>
        /// Does nothing unless UseActiveRecord is set. Chooses NoAutoScales when auto-scaling is
        /// off; otherwise AutoXYInputScale when AutoX is true, else AutoXYDataScale. The chosen
        /// mode is pushed to every item in Containers.
        /// </summary>
        private void UpdateAutoScaleMode()
        {
            if (!UseActiveRecord)
            {
                return;
            }

            var scaleType = AutoScales.NoAutoScales;
            if (this.autoScale)
            {
                scaleType = this.AutoX ? AutoScales.AutoXYInputScale : AutoScales.AutoXYDataScale;
            }

            foreach (var container in this.Containers)
            {
                container.UpdateAutoScale(scaleType);
            }
        }

        private bool autoX = false;


        /// <summary>
        /// Unlike AutoScale, the mode is reapplied only on a real change. With AutoScale off, the
        /// recomputed mode is still NoAutoScales.
        /// </summary>
        [ProtoMember(103), DataMember]
        public bool AutoX
        {
            get => this.autoX;
            set
            {
                if (this.Set(ref this.autoX, value))
                {
                    this.UpdateAutoScaleMode();
                }
            }
        }
        /// <summary>
        /// Sets or clears the Filtered bit through Types, so the Types setter raises all related
        /// notifications. The getter reads the full Types, because Type has this bit cleared.
        /// </summary>
        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool IsFiltered
        {
            get => this.Types.HasFlag(PlotTypes.Filtered);
            set
            {
                if (value)
                {
                    this.Types |= (int) PlotTypes.Filtered;
                }
                else
                {
                    this.Types &= ~(int) PlotTypes.Filtered;
                }
            }
        }
        /// <summary>
        /// Same bit toggling through Types as IsFiltered, applied to the Compensated bit.
        /// </summary>
        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool IsCompensated
        {
            get => this.Types.HasFlag(PlotTypes.Compensated);
            set
            {
                if (value)
                {
                    this.Types |= (int) PlotTypes.Compensated;
                }
                else
                {
                    this.Types &= ~(int) PlotTypes.Compensated;
                }
            }
        }
        /// <summary>
        /// Same bit toggling through Types as IsFiltered, applied to the Full bit.
        /// </summary>
        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool IsFull
        {
            get => this.Types.HasFlag(PlotTypes.Full);
            set
            {
                if (value)
                {
                    this.Types |= (int) PlotTypes.Full;
                }
                else
                {
                    this.Types &= ~(int) PlotTypes.Full;
                }

                Notify(nameof(IsFull));
            }
        }
        /// <summary>
        /// Same bit toggling through Types as IsFiltered, applied to the Integrated bit.
        /// </summary>
        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public bool IsIntegrated
        {
            get => this.Types.HasFlag(PlotTypes.Integrated);
            set
            {
                if (value)
                {
                    this.Types |= (int) PlotTypes.Integrated;
                }
                else
                {
                    this.Types &= ~(int) PlotTypes.Integrated;
                }
            }
        }
        [DataMember, ProtoMember(22)]
        public string NameId
        {
            get => nameId;
            set => Set(ref nameId, value);
        }

        [DataMember, ProtoMember(23)]
        public double X
        {
            get => x;
            set => Set(ref x, value);
        }

        [DataMember, ProtoMember(24)]
        public double Y
        {
            get => y;
            set => Set(ref y, value);
        }

        [DataMember, ProtoMember(25)]
        public double Width
        {
            get => width;
            set => Set(ref width, value);
        }

        [DataMember, ProtoMember(26)]
        public double Height
        {
            get => height;
            set => Set(ref height, value);
        }

        [DataMember, ProtoMember(27)]
        public string Notes
        {
            get => notes;
            set => Set(ref notes, value, "Notes");
        }

        /// <summary>
        /// Reads and writes the same field as NameId but bypasses Set, so assigning Name raises no
        /// change notification.
        /// </summary>
        public string Name
        {
            get => nameId;
            set => nameId = value;
        }

        /// <summary>
        /// Every assignment notifies, even when the value is unchanged. Error returns an empty
        /// string while this is true.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool LoadingData
        {
            get => this.loadingData;
            set
            {
                this.loadingData = value;
                Notify("LoadingData");
            }
        }

        /// <summary>
        /// A plot in column 0 has no left border. The Column setter refreshes this property.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool ShowLeftBorder => !Column.Equals(0);

        /// <summary>
        /// A plot in row 0 has no top border. The Row setter refreshes this property.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool ShowTopBorder => !Row.Equals(0);

        /// <summary>
        /// Builds a new list of the Container items in PlotComponents on every read. This list is
        /// separate from Containers; the Add and Remove overloads keep the two in step.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public List<Container> ContainerPlotComponents => this.PlotComponents.OfType<Container>().ToList();

        /// <summary>
        /// The getter creates an empty collection whenever the field is null, for example after
        /// deserialization or after null is assigned, so callers never get null. Serialized by
        /// DataContract but not by protobuf.
        /// </summary>
        [DataMember, ProtoIgnore]
        public ObservableCollection<Record> PlotComponents
        {
            get
            {
                if (plotComponents.IsNull())
                {
                    plotComponents = new ObservableCollection<Record>();
                }

                return plotComponents;
            }
            set => this.Set(ref this.plotComponents, value);
        }

        /// <summary>
        /// Base items followed by Containers and the trace components. Relationships and scales are
        /// not added here.
        /// </summary>
        public override IList<Record> GetItems()
        {
            var items = base.GetItems().ToList();
            items.AddRange(Containers);
            items.AddRange(Traces);
            return items;
        }

        [DataMember, ProtoIgnore, SubSonicIgnore]
        public ObservableCollection<Container> Containers
        {
            get => dataContainers;
            set => Set(ref dataContainers, value);
        }

        [DataMember, ProtoIgnore, SubSonicIgnore]
        public ObservableCollection<Plot> Plots
        {
            get => plots;
            set => Set(ref plots, value);
        }

        /// <summary>
        /// Copies the trace components into a new list on every read, so callers can iterate while
        /// PlotComponents changes. The same holds for Relationships, Scales and ScalableComponents.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public IEnumerable<Trace> Traces => this.PlotComponents.OfType<Trace>().ToList();

        /// <summary>
        /// Smallest NumberOfSpectrumLines among line traces that have no relationship with Order
        /// TimeSources.User. For example, traces with 400 and 800 lines give 400. Returns 0 when no
        /// trace qualifies.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public int PlotResolution
        {
            get
            {
                var traces =
                    Traces.Where(x => x.IsLine && x.Relationships.All(rel => rel.Order != (int) TimeSources.User))
                        .ToList();
                var resolution = 0;
                if (traces.Any())
                {
                    resolution = traces.Select(x => x.NumberOfSpectrumLines).Min();
                }

                return resolution;
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public IEnumerable<Relationship> Relationships => this.PlotComponents.OfType<Relationship>().ToList();

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public IEnumerable<Scale> Scales => this.PlotComponents.OfType<Scale>().ToList();

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public IEnumerable<IScalable> ScalableComponents => this.PlotComponents.OfType<IScalable>().ToList();

        /// <summary>
        /// Resolves a property path against this plot through PropertyResolver, with
        /// ResolveAFProperty handling asset paths. Any exception is swallowed and the result is
        /// null, so reading through the indexer never throws.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public object this[string propertyPath]
        {
            get
            {
                object val = null;
                try
                {
                    val = PropertyResolver.ResolveProperty(propertyPath, this, ResolveAFProperty);
                }
                catch (Exception)
                {
                }

                return val;
            }
        }

        /// <summary>
        /// Invalidates each container, then raises Error and "Item[]", the WPF name for indexer
        /// changes, so every binding through the indexer reads again.
        /// </summary>
        public void InvalidatePlotComponents()
        {
            this.Containers.Each(c => c.InvalidateContainer());
            Notify(nameof(Error));
            Notify("Item[]");
        }

        /// <summary>
        /// Hands path resolution to the static provider on Container.
        /// </summary>
        private static object ResolvePath(IParent owner, string path, string desiredUOM)
        {
            return Container.Provider.ResolvePath(owner, path, desiredUOM);
        }

        /// <summary>
        /// Resolves the same way as the indexer, but exceptions propagate, and resolution can start
        /// from another owner. A null ownerStart means this plot.
        /// </summary>
        public object GetObject(string propertyPath, object ownerStart = null)
        {
            return PropertyResolver.ResolveProperty(propertyPath, ownerStart ?? this, ResolveAFProperty);
        }

        /// <summary>
        /// Only owners that implement IParent are resolved through the provider; for any other
        /// owner the result is null.
        /// </summary>
        private object ResolveAFProperty(object owner, string propertyName, string desiredUOM)
        {
            object result = null;
            if (owner is IParent parent)
            {
                result = ResolvePath(parent, propertyName, desiredUOM);
            }

            return result;
        }

        /// <summary>
        /// Hands time-series updates to the containers. Exits early when no update's AssociatedId
        /// is a trace Id, and again when no update matches a trace's relationship through IsSameId.
        /// Otherwise it sets LoadingData and passes the full update list, not just the matching
        /// updates, to each container.
        /// </summary>
        public void UpdateData(IList<TimeSeriesData> updates, bool isSynchronous = false)
        {
            if (updates.All(ts => Traces.All(t => ts.AssociatedId != t.Id)))
            {
                return;
            }

            var source = updates.Where(ts => ts.IsNotNull() && Traces.Any(t => t.Relationships.Any(ts.IsSameId)))
                .ToList();

            if (source.IsNotNull() ? source.Count > 0 : false)
            {
                // True only when every matching update is an empty clear still waiting for data:
                // no points, ClearData set and NoData clear. If even one of three updates carries
                // points, the result is false.
                this.LoadingData = source.All(u => u.Points.Count == 0 && u.ClearData && !u.NoData);
            }
            else
            {
                return;
            }

            foreach (var container in Containers)
            {
                try
                {
                    // A failure in one container is logged, and the remaining containers still
                    // receive the updates.
                    container.UpdateTraceData(updates, this, isSynchronous);
                }
                catch (Exception ex)
                {
                    ex.Log("traces " + container.NameId + " Failed to update");
                }
            }
        }

        /// <summary>
        /// Containers refresh their traces first, then the status properties are re-raised together
        /// in one UI.Update call.
        /// </summary>
        public void UpdatingUI()
        {
            Containers.Each(c => c.UpdateTracesUI());
            UI.Update(() =>
            {
                Notify(nameof(LoadingData));
                Notify(nameof(Error));
                Notify(nameof(SynchronizedCursor));
                Notify(nameof(this.PlotResolution));
            });
        }

        /// <summary>
        /// Spans default to one cell; Row and Column default to 0, the first cell.
        /// </summary>
        private double rowSpan = 1;

        [DataMember]
        public double RowSpan
        {
            get => this.rowSpan;
            set => this.Set(ref this.rowSpan, value);
        }

        private double columnSpan = 1;

        [DataMember]
        public double ColumnSpan
        {
            get => this.columnSpan;
            set => this.Set(ref this.columnSpan, value);
        }

        private double column = 0;

        [DataMember]
        public double Column
        {
            get => this.column;
            set
            {
                if (this.Set(ref this.column, value))
                {
                    this.Notify(nameof(ShowLeftBorder));
                }
            }
        }

        private double row = 0;

        [DataMember]
        public double Row
        {
            get => this.row;
            set
            {
                if (this.Set(ref this.row, value))
                {
                    this.Notify(nameof(ShowTopBorder));
                }
            }
        }

        /// <summary>
        /// Each plot starts with its own new object for SynchronizedCursor and SynchronizedZoom.
        /// Both are serialized by DataContract only.
        /// </summary>
        private object synchronizedCursor = new object();

        [DataMember, SubSonicIgnore, ProtoIgnore]
        public object SynchronizedCursor
        {
            get => this.synchronizedCursor;
            set => this.Set(ref this.synchronizedCursor, value);
        }

        private object synchronizedZoom = new object();

        [DataMember, SubSonicIgnore, ProtoIgnore]
        public object SynchronizedZoom
        {
            get => this.synchronizedZoom;
            set => this.Set(ref this.synchronizedZoom, value);
        }

        /// <summary>
        /// Called from the SampleCount setter after an allowed, real change. Subclasses may
        /// override it; here it does nothing.
        /// </summary>
        protected virtual void OnSampleCountChange()
        {
        }

        /// <summary>
        /// Empty while loading. Otherwise joins each container's non-null ContainerError with
        /// spaces, skipping any text already contained in the result. For example, "Timeout", then
        /// "Time", then "No asset" gives "Timeout No asset". Because the check is a substring test,
        /// a message that appears inside an earlier one is dropped.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string Error
        {
            get
            {
                if (LoadingData)
                {
                    return string.Empty;
                }
                var result = string.Empty;
                foreach (var c in Containers.ToList())
                {
                    var cError = c.ContainerError;
                    if (cError != null)
                    {
                        result = result.Contains(cError) ? result : result + $" {cError}";
                    }
                }

                return result.Trim();
            }
        }

        /// <summary>
        /// Name, two spaces, then the Id in parentheses. An empty name falls back to the base text.
        /// </summary>
        public override string ToString()
        {
            return nameId != string.Empty ? $"{nameId}  ({Id})" : base.ToString();
        }

        /// <summary>
        /// Exposes NameId as the relative identifier; assignments are discarded.
        /// </summary>
        [SubSonicIgnore, ProtoIgnore, IgnoreDataMember]
        public object RelativeId
        {
            get => NameId;
            set { }
        }

        /// <summary>
        /// Alias for AssetId. The explicit IParent.ChildId below returns its raw Guid.
        /// </summary>
        [SubSonicIgnore, IgnoreDataMember, ProtoIgnore]
        public Guid<IAsset> ChildId
        {
            get => AssetId;
            set => AssetId = value;
        }

        [SubSonicIgnore, IgnoreDataMember, ProtoIgnore]
        Guid IParent.ChildId => ChildId.RawGuid;

        /// <summary>
        /// Alias for LocationId, so setting either one changes the same field, without
        /// notification.
        /// </summary>
        [SubSonicIgnore, IgnoreDataMember, ProtoIgnore, Parent(typeof(Location)), DualPurpose("LocationId")]
        public Guid ParentId
        {
            get => LocationId;
            set => LocationId = value;
        }

        public Record GetParent()
        {
            return Parent;
        }

        /// <summary>
        /// The getter loads the Location with LocationId from Store through Resolve; the setter
        /// passes the value to Cache.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore]
        public Location Parent
        {
            get => Resolve(() => Store.Single<Location>(LocationId));
            set => Cache(value);
        }

        /// <summary>
        /// Clears the sample data of every trace component; the components themselves remain.
        /// </summary>
        public void ClearData()
        {
            foreach (var t in Traces)
            {
                t.DataSamples.Clear();
            }
        }

        /// <summary>
        /// Gives this plot the Ids of an older, equivalent plot. It builds a map from new Ids to
        /// old Ids for equivalent scales, containers, traces and relationships, rewrites the
        /// matching Ids, then passes the components and the map to ReassignRelatedIds. Does nothing
        /// when oldPlot is null.
        /// </summary>
        public void Merge(Plot oldPlot)
        {
            if (oldPlot == null)
            {
                return;
            }

            var oldNew = new Dictionary<Guid, Guid>();

            foreach (var oldScalable in oldPlot.ScalableComponents)
            {
                // Every new scalable whose scale is equivalent to an old one takes the old Scale
                // object. The map records the new scale's Id, read before the swap, so any record
                // still carrying that Id is renamed later.
                foreach (var newScalable in ScalableComponents.Where(nc => nc.Scale.IsNotNull() && nc.Scale.IsEquivalent(oldScalable.Scale)))
                {
                    oldNew[newScalable.Scale.Id] = oldScalable.Scale.Id;
                    newScalable.Scale = oldScalable.Scale;
                }
            }

            var newContainers = ContainerPlotComponents;
            foreach (var oldContainer in oldPlot.ContainerPlotComponents)
            {
                // SingleOrDefault throws InvalidOperationException if two new containers are
                // equivalent to the same old one. A container with no match keeps its new Id, and
                // its traces are not matched.
                var newContainer = newContainers.SingleOrDefault(nc => nc.IsEquivalent(oldContainer));
                if (newContainer != null)
                {
                    oldNew[newContainer.Id] = oldContainer.Id;
                    foreach (var oldTrace in oldPlot.Traces.Where(t => t.ContainerId == oldContainer.Id))
                    {
                        var matchingTraces = Traces.Where(t => t.ContainerId == newContainer.Id && t.IsEquivalent(oldTrace)).ToList();
                        // A trace is matched only when exactly one equivalent trace exists in the
                        // matched container; zero or several matches leave it unmatched without
                        // throwing. A matched trace takes the old line colour and the primary and
                        // secondary scale flags.
                        var newTrace = matchingTraces.Count == 1
                            ? matchingTraces.SingleOrDefault()
                            : null;
                        if (newTrace != null)
                        {
                            oldNew[newTrace.Id] = oldTrace.Id;
                            newTrace.LineColor = oldTrace.LineColor;
                            newTrace.IsPrimaryScale = oldTrace.IsPrimaryScale;
                            newTrace.IsSecondaryScale = oldTrace.IsSecondaryScale;
                            foreach (var oldRelationship in
                                oldPlot.Relationships.Where(r => r.ParentId == oldTrace.Id))
                            {
                                // Unlike traces, two equivalent relationships under one trace make
                                // SingleOrDefault throw.
                                var newRelationship =
                                    Relationships.Where(r => r.ParentId == newTrace.Id)
                                        .SingleOrDefault(nr => nr.IsEquivalent(oldRelationship));
                                if (newRelationship != null)
                                {
                                    oldNew[newRelationship.Id] = oldRelationship.Id;
                                }
                            }
                        }
                    }
                }
            }

            // Rewrites Ids across the components and the scales held by containers and their
            // traces. Distinct ensures each object is visited once. For example, a container
            // mapped N1 to O1 ends up with Id O1.
            foreach (var nc in PlotComponents.Concat(ContainerPlotComponents.Select(c => c.Scale).Where(s => s.IsNotNull())).Concat(ContainerPlotComponents.SelectMany(c => c.Traces).Select(t => t.Scale).Where(s => s.IsNotNull())).Distinct())
            {
                if (oldNew.TryGetValue(nc.Id, out var newId))
                {
                    nc.Id = newId;
                }
            }

            // ReassignRelatedIds receives the components and the new-to-old map only after the Ids
            // above have been rewritten.
            ReassignRelatedIds(PlotComponents, false, oldNew);
        }

        /// <summary>
        /// True only when the base kind equals exactly one of six kinds. IsBookmarkable instead
        /// tests bits in the full Types, so a combination of these kinds is not bookmarkable and
        /// also not hidden. The setter discards assignments.
        /// </summary>
        [SubSonicIgnore, ProtoIgnore, IgnoreDataMember]
        public bool IsPlotTypeHidden
        {
            get => Type == PlotTypes.ReferenceDataTable
                || Type == PlotTypes.References
                || Type == PlotTypes.AlarmEvents
                || Type == PlotTypes.SystemEvents
                || Type == PlotTypes.Timeline
                || Type == PlotTypes.Magnified;
            set { }
        }

        /// <summary>
        /// True when an asset Id is set; the setter discards assignments.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool HasValidAsset
        {
            get => (Guid) AssetId != Guid.Empty;
            set { }
        }

        /// <summary>
        /// Scales of the items in Containers. Null scales are logged as an error and skipped, and
        /// only the first scale for each Id is kept.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public IEnumerable<Scale> DistinctScales
        {
            get
            {
                var containerScales = Containers.Select(c => c.Scale).ToList();
                if (containerScales.Any(s => s.IsNull()))
                {
                    Log.AtError("Found null scales objects");
                }

                return containerScales.Where(s => s.IsNotNull()).DistinctBy(s => s.Id);
            }
        }

        /// <summary>
        /// True when any flag bit is set.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsFlagged => Flag != 0;

        /// <summary>
        /// Toggles one bit of Flag and so, through FlagId, notifies every flag view. IsFrozen and
        /// IsFullScreen follow the same pattern.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsPinned
        {
            get => Flag.HasFlag(PlotFlags.Pinned);
            set
            {
                if (value)
                {
                    Flag |= PlotFlags.Pinned;
                }
                else
                {
                    Flag &= ~PlotFlags.Pinned;
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsFrozen
        {
            get => Flag.HasFlag(PlotFlags.Frozen);
            set
            {
                if (value)
                {
                    Flag |= PlotFlags.Frozen;
                }
                else
                {
                    Flag &= ~PlotFlags.Frozen;
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsFullScreen
        {
            get => Flag.HasFlag(PlotFlags.FullScreen);
            set
            {
                if (value)
                {
                    Flag |= PlotFlags.FullScreen;
                }
                else
                {
                    Flag &= ~PlotFlags.FullScreen;
                }
            }
        }

        /// <summary>
        /// Shallow copy of the scalar fields, written straight to the fields: no notifications
        /// fire, and AllowSampleCountChange does not block sampleCount. The copy keeps this Id, and
        /// the copied spectralCursors replaces the constructor's Single cursor. Component
        /// collections, grid cells, spans and the synchronization objects are not copied and start
        /// at their defaults. The cast throws InvalidCastException unless a Plot is a T.
        /// </summary>
        public override T Clone<T>()
        {
            var copy = new Plot
            {
                Id = Id,
                flagId = flagId,
                isHalfPlot = isHalfPlot,
                title = title,
                assetPath = assetPath,
                assetId = assetId,
                sampleCount = sampleCount,
                active = active,
                types = types,
                allowSampleCountChange = allowSampleCountChange,
                locationId = locationId,
                description = description,
                spectralCursors = spectralCursors,
                compressorMapScanTime = compressorMapScanTime,
                nameId = nameId,
                x = x,
                y = y,
                width = width,
                height = height,
                notes = notes,
                autoScale = autoScale,
                autoX = autoX
            };
            return (T) (object) copy;
        }
    }
}
