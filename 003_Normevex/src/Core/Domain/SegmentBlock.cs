/*
 * Holds one segment block placed on a module: its selected channel, the adjacent-segment and
 * sequential-revolution counts, severity, position, sort order and two voting flags, saved through
 * DataMember and ProtoMember attributes. Setting SelectedChannelId looks up that channel's speed
 * and primary measurements in the Store and tells the UI to rebuild the contiguous segment
 * choices. Relationship properties resolve relays, operator blocks and shared outputs, which
 * Outputs and GetDependencies combine. GetValidations returns checks on the assigned channel, on
 * both count ranges and on whether the voting flags match every segment block reachable through
 * linked operator blocks.
 */
namespace Normevex.Core.Domain 
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using System.Windows;
    using System.Windows.Input;
    using Model;
	using Interfaces;
	using ProtoBuf;
	using Normevex.Core.Extensions;
	using System.Collections.ObjectModel;
	using SubSonic.SqlGeneration.Schema;
    using Normevex.Core.Model.Meta;

    /// <summary>
    /// A single segment block within a module
    /// </summary>
    [Aggregate]
    [ProtoContract]
	public class SegmentBlock : Record, ILocatable, IChild2, IOrderedNode, Identity, INavigable, IChild3
	{
        /// <summary>
        /// Upper bound of the contiguous segment choices while no channel is selected.
        /// CheckAdjacentSegmentNumber also uses it when the selected channel has no segment
        /// measurements. It is static and writable, so changing it affects every instance.
        /// </summary>
        public static int DefaultMaxNumCongiguousSegments = 8;
        /// <summary>
        /// Upper bound of both SequentialRevNumbers and the range checked by CheckNumRevsNumber.
        /// With 10, the choices are 1 to 10.
        /// </summary>
        public static int DefaultMaxNumSequentialRevs = 10;

        /// <summary>
        /// Backing field for OpenBlockHelp. The command is assigned from outside, and the
        /// attributes on the property keep it out of the serializers and the schema.
        /// </summary>
        [NonSerialized] private ICommand openBlockHelpCommand;
        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore] public ICommand OpenBlockHelp { get { return openBlockHelpCommand; } set { openBlockHelpCommand = value; } }

        public void BeforeSend()
        {
        }

        /// <summary>
        /// List of possible contiguous segment numbers
        /// </summary>
        [ProtoIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        public ObservableCollection<int> ContiguousSegmentNumbers
        {
            // The list is rebuilt from the Store on every read and never kept. The count covers
            // measurements whose ParentId is the selected channel and that are either
            // first-segment or other-segment measurements. For example, one first plus five others
            // gives the choices 1 to 6.
            get
            {
            if (!SelectedChannelId.Equals(Guid.Empty))
            {
                // show as many segment numbers as there are segments in the selected Channel
                    int numberOfSegments = Store.All<Measurement>(new Measurement()).Count(m =>
                    (m.ParentId == SelectedChannelId && (m.IsFirstSegmentMeasurement() || m.IsOthersSegmentMeasurement())));

                    // If the channel has no segment measurements, Enumerable.Range(1, 0) yields an
                    // empty list here. CheckAdjacentSegmentNumber instead falls back to
                    // DefaultMaxNumCongiguousSegments in that case.
                    return new ObservableCollection<int>(Enumerable.Range(1, numberOfSegments).ToList());
            }
                else
            {
                // default to 8 segments until this is selected
                return new ObservableCollection<int>(Enumerable.Range(1, SegmentBlock.DefaultMaxNumCongiguousSegments).ToList());
            }
         
            }
            // The setter discards the value, so a binding or a loader can assign the property
            // without error while the getter still derives the list.
            set { } // COMPLETE HACK TO GET AROUND CHICKEN AND EGG PROBLEM OF LOADING SEGMENTBLOCK BEFORE DATA
        }

        /// <summary>
        /// List of possible sequential revolution counts
        /// </summary>
        [ProtoIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        public ObservableCollection<int> SequentialRevNumbers
        {
            get
            {
                // Does not depend on the selected channel: every read returns a fresh
                // 1..DefaultMaxNumSequentialRevs collection.
                return new ObservableCollection<int>(Enumerable.Range(1, SegmentBlock.DefaultMaxNumSequentialRevs).ToList());
            }
            set { } // COMPLETE HACK TO GET AROUND CHICKEN AND EGG PROBLEM OF LOADING SEGMENTBLOCK BEFORE DATA
        }

        /**
         * Query
         */
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<SegmentBlock>(this);
        }


        /// <summary>
        /// ILogic implementation
        /// </summary>
        /************************************************/
        public override IList<Record> GetDependencies()
        {
            // The dependency list starts with this record itself, followed by Outputs and then
            // Inputs. Inputs is always empty, so only outputs are added after this record.
            return new List<Record> { this }
                .Append(Outputs)
                .Append(Inputs);
        }

		/// <summary>
		/// Methods
		/// </summary>
		public override string ToString()
		{
			// Returns the type name for every instance, whatever its state.
			return "SegmentBlock";
		}


        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public override string DisplayName
        {
            // DisplayName and SegmentBlockName translate the same resource key, so both return the
            // same text.
            get { return "SegmentBlockTableName".Translate(); }
        }


        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string SegmentBlockName
        {
			get { return "SegmentBlockTableName".Translate(); }
        }


		/// <summary>
		/// Properties
		/// </summary>
        string source = string.Empty;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(1)]
        public string Source
        {
            get
            {
                return source;
            }
            set
            {
                // Goes through the base Set with the property name, as every persisted property
                // here does except ModuleId.
                Set(ref source, value, "Source");
            }
        }


        Guid selectedChannelId;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(2)]
        public Guid SelectedChannelId
        {
            get
            {
                return selectedChannelId;
            }
            set
            {
                // The field is stored before the lookups. Only when UseActiveRecord is true is the
                // new id turned into measurement ids from the Store. The change notification for
                // ContiguousSegmentNumbers follows in either case.
                Set(ref selectedChannelId, value, "SelectedChannelId");
                // translate the value of the selected channel Id to related Measurement Ids
                if (UseActiveRecord)
                {
                    // Only a channel that exists in the Store updates the two measurement ids. An
                    // unknown non-empty id leaves both as they were. If the channel has no speed
                    // or no primary measurement, that id also keeps its previous value.
                    if (Store.All<Channel>(new Channel()).FirstOrDefault(ch => ch.Id == value).IsNotNull())
                    {
                        // Takes the first measurement of this channel whose TypeId equals
                        // Measurement.SpeedTypeId.
                        Measurement hiddenSpeedMeasurement = Store.All<Measurement>(new Measurement()).FirstOrDefault(m => m.ParentId == value && m.TypeId == Measurement.SpeedTypeId);
                        if (hiddenSpeedMeasurement.IsNotNull())
                        {
                            HiddenSpeedMeasurementId = hiddenSpeedMeasurement.Id;
                        }
                        Measurement fallbackPrimaryMeasurement = Store.All<Measurement>(new Measurement()).FirstOrDefault(m => m.ParentId == value && m.IsPrimary == true);
                        if (fallbackPrimaryMeasurement.IsNotNull())
                        {
                            FallbackPrimaryMeasurementId = fallbackPrimaryMeasurement.Id;
                        }
                    }
                    // Clearing the selection resets both derived ids, so they stop pointing at the
                    // previous channel's measurements.
                    if(value.Equals(Guid.Empty))
                    {
                        HiddenSpeedMeasurementId = Guid.Empty;
                        FallbackPrimaryMeasurementId = Guid.Empty;
                    }
                }
                // notifies the UI to wholly rebuild the adjacent segment control
                Notify("ContiguousSegmentNumbers");
            }
        }
        public Channel selectedChannel { get; set; }
        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "SelectedChannelId")]
        public Channel SelectedChannel
        {
            // The setter hands the channel to Cache and does not write SelectedChannelId.
            get { return ResolveFromAttribute(() => SelectedChannel); }
            set { Cache(value); }
        }


        Severity severity;
        [System.Runtime.Serialization.DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public Severity Severity
        {
            get
            {
                return severity;
            }
            set
            {
                Set(ref severity, value, "Severity");
            }
        }
        /// <summary>
        /// Protobuf stores severity as this integer (field 3) while Severity itself is ProtoIgnore.
        /// Setting it casts back and goes through the Severity setter, so the notification is
        /// raised under "Severity".
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoMember(3)]
        public int SeverityId
        {
            get { return ((int)Severity); }
            set { Severity = (Severity)value; }
        }


        int numAdjacentSegments;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(4)]
        public int NumAdjacentSegments
        {
            get
            {
                return numAdjacentSegments;
            }
            set
            {
                Set(ref numAdjacentSegments, value, "NumAdjacentSegments");
            }
        }


        int numSequentialRevs;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(5)]
        public int NumSequentialRevs
        {
            get
            {
                return numSequentialRevs;
            }
            set
            {
                Set(ref numSequentialRevs, value, "NumSequentialRevs");
            }
        }

  
        Guid moduleId = Guid.Empty;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(6)]
        public Guid ModuleId
        {
            get
            {
                return moduleId;
            }
            // Assigned directly, with no Set call, so unlike the other properties a change raises
            // no notification. ParentId reads and writes through this property.
            set
            {
                moduleId = value;
            }
        }


        double x;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(8)]
        public double X
        {
            get
            {
                return x;
            }
            set
            {
                Set(ref x, value, "X");
            }
        }


        double y;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(9)]
        public double Y
        {
            get
            {
                return y;
            }
            set
            {
                Set(ref y, value, "Y");
            }
        }


        /// <summary>
        /// A computed view over X and Y. The setter assigns X and then Y, so each coordinate goes
        /// through its own Set call.
        /// </summary>
        public Point Location
        {
            get
            {
                return new Point(X, Y);
            }
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }

        int order;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(10)]
        public int SortOrder
        {
            get { return order; }
            set 
            { 
                Set(ref order, value, "SortOrder");
            }
        }


        /// <summary>
        /// Returns null when Store is null. Otherwise returns the ids of the SegmentRanges whose
        /// ChannelId is the selected channel, ordered by SegmentOrder. For example, ranges with
        /// SegmentOrder 2, 0 and 1 give their ids in the order 0, 1, 2.
        /// </summary>
        private List<Guid> GetSegmentRangeIds()
        {
            List<Guid> result = null;
            // A null result lets the SegmentRangeIds getter fall back to the cached list.
            if (Store != null)  // WORKS AROUND ISSUES ON LOADING UNDO POINTS
            {
                // prepopulate the list with the related SegmentRanges, with that collection's order preserved.
                result = Store.All_NoCache<SegmentRange>(new SegmentRange())
                    .Where(sr => sr.ChannelId == SelectedChannelId)
                    .OrderBy(x => x.SegmentOrder)
                    .ToList()
                    .ConvertAll(sr => sr.Id);
            }
            return result;
        }



        /// <summary>
        /// Ids of the selected channel's segment ranges, in segment order
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoMember(12)]
        public List<Guid> SegmentRangeIds
        {
            // With UseActiveRecord and a Store, the list is recomputed and saved into
            // SegmentRangeIdsCached. Otherwise the last saved or assigned list is returned.
            // SegmentRangeIdsCached never yields null, so this getter returns at worst an empty
            // list.
            get
            {
                List<Guid> output = null;
                if (UseActiveRecord)
                {
                    output = GetSegmentRangeIds();
                    // cache the result, in case someone wants to know our membership later
                    if (output != null) SegmentRangeIdsCached = output;
                }

                // if (!result) use the most recently assigned cached list.
                if (output.IsNull())
                {
                    output = SegmentRangeIdsCached;
                }

                return output;
            }
            // An assigned list, such as one read from protobuf field 12, only goes to the cache.
            // With UseActiveRecord and a Store, the next read replaces it with Store data.
            set
            {
                // update cached list
                this.SegmentRangeIdsCached = value;
            }
        }

        private List<Guid> segmentRangeIdsCached;
        [Assignable]
        public List<Guid> SegmentRangeIdsCached
        {
            get
            {
                // Created lazily, so readers never see null, even after null has been assigned.
                if (segmentRangeIdsCached.IsNull())
                {
                    segmentRangeIdsCached = new List<Guid>();
                }

                return segmentRangeIdsCached;
            }
            set
            {
                segmentRangeIdsCached = value;
            }

        }
        
        bool failSafeEnabled;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(15)]
        public bool FailSafeEnabled
        {
            get
            {
                return failSafeEnabled;
            }
            set
            {
                Set( ref failSafeEnabled, value, "FailSafeEnabled");
            }
        }

        /// <summary>
        /// Filled by the SelectedChannelId setter and cleared with it when the selection is
        /// emptied. It is saved as field 16.
        /// </summary>
        Guid hiddenSpeedMeasurementId = Guid.Empty;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(16)]
        public Guid HiddenSpeedMeasurementId
        {
            get
            {
                return hiddenSpeedMeasurementId;
            }
            set
            {
                Set(ref hiddenSpeedMeasurementId, value, "HiddenSpeedMeasurementId");
            }
        }

        Guid fallbackPrimaryMeasurementId = Guid.Empty;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(17)]
        public Guid FallbackPrimaryMeasurementId
        {
            get
            {
                return fallbackPrimaryMeasurementId;
            }
            set
            {
                Set(ref fallbackPrimaryMeasurementId, value, "FallbackPrimaryMeasurementId");
            }
        }

        /// <summary>
        /// Each string is both the resource key translated into the message and the identifier
        /// passed to Advisory. CheckAssignedChannel passes SegmentBlockAssignedChannelInvalid as
        /// the identifier for all four of its messages.
        /// </summary>
        public static string SegmentBlockAssignedChannelEmpty = "SegmentBlockAssignedChannelEmpty";
        public static string SegmentBlockAssignedChannelInvalid = "SegmentBlockAssignedChannelInvalid";
        public static string SegmentBlockAssignedChannelHasNoSegments = "SegmentBlockAssignedChannelHasNoSegments";
        public static string SegmentsInSameTreeHaveDifferentVotesTrueSettings = "SegmentsInSameTreeHaveDifferentVotesTrueSettings";
        public static string SegmentBlockAssignedChannelNotOnSameModule = "SegmentBlockAssignedChannelNotOnSameModule";
        public static string SegmentBlockAdjacentSegmentNumberOutOfBounds = "SegmentBlockAdjacentSegmentNumberOutOfBounds";
        public static string SegmentBlockNumberOfRevsOutOfBounds = "SegmentBlockNumberOfRevsOutOfBounds";

        /// <summary>
        /// Both voting flags start false here. CheckRelatedSegmentBlocksVotesTrueSettings requires
        /// them to match across connected segment blocks.
        /// </summary>
        bool notOkVotesTrue = false;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(18)]
        [MinimumFeatureRevision(4, 3, new_feature_value: true)]
        public bool NotOKVotesTrue
        {
            get { return notOkVotesTrue; }
            set { Set(ref notOkVotesTrue, value, "NotOKVotesTrue"); }
        }

        bool bypassVotesTrue = false;
        [System.Runtime.Serialization.DataMember]
        [ProtoMember(19)]
        [MinimumFeatureRevision(5, 1, new_feature_value: true)]
        public bool BypassVotesTrue
        {
            get { return bypassVotesTrue; }
            set { Set(ref bypassVotesTrue, value, "BypassVotesTrue"); }
        }

        /// <summary>
        /// Private, yet resolved like the public relationships and included in Outputs.
        /// </summary>
        [Has]
        [System.Runtime.Serialization.IgnoreDataMember]
        IEnumerable<Relay> Relays
        {
            get { return this.ResolveRelationship<Relay>(() => Relays); }
            set { Cache(value); }
        }

        
        [Has]
        [System.Runtime.Serialization.IgnoreDataMember]
        public IEnumerable<OperatorBlock> OperatorBlocks
        {
            get { return this.ResolveRelationship<OperatorBlock>(() => OperatorBlocks); }
            set { Cache(value); }
        }


        [Has]
        [System.Runtime.Serialization.IgnoreDataMember]
        public IEnumerable<SharedOrOutput> SharedOrOutputs
        {
            get { return this.ResolveRelationship<SharedOrOutput>(() => SharedOrOutputs); }
            set { this.Cache(value); }
        }

        [Has(Cardinality = Cardinality.OneOrMore)]
        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Record> Outputs
        {
            get
            {
                // Built fresh on each read, in this order: operator blocks, relays, shared
                // outputs. There is no setter.
                return new List<Record>().Append(OperatorBlocks).Append(Relays).Append(SharedOrOutputs);
            }
        }

        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Record> Inputs
        {
            // Always a new empty list, so segment blocks add no inputs to GetDependencies.
            get { return new List<Record>(); }
        }

        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        [Parent(typeof(Module))]
        [DualPurpose("ModuleId")]
        public Guid ParentId
        {
            get
            {
                return ModuleId;
            }
            set
            {
                // ParentId and ModuleId share the same storage, so setting either one moves the
                // block to another module.
                ModuleId = value;
            }
        }

	    [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public object RelativeId { get { return "SegmentBlock"; } }
	    public Record GetParent()
        {
            // Looks up the parent module in the Store by ParentId.
            return Store.Single<Module>(ParentId);
        }

        /// <summary>
        /// Channels of this module usable as segment block inputs. The setter does nothing, so no changes persist.
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Channel> AvailableSegmentChannels
        {
            // Without UseActiveRecord this returns an empty list and leaves the selection
            // untouched. Otherwise the list is filled inside the delegate passed to Log.It. A
            // channel qualifies when it is on this module and has at least one first-segment
            // measurement.
            get
            {
                List<Channel> thisModuleChannels = new List<Channel>();

                if (UseActiveRecord)
                {
                    // get all Channels on our Module which have an assigned Measurement that we can use as an input to a segment block.
                    Log.It("Segment Block Building Available Segment Channels", () =>
                    {
                        foreach (var chan in Store.All<Channel>(new Channel())
                            .Where(ch => ch.ModuleId == this.ModuleId))
                        {
                            // Only first-segment measurements count here, while
                            // ContiguousSegmentNumbers counts other-segment measurements as well.
                            if (Store.All<Measurement>(new Measurement()).Any(
                                        meas => (meas.ParentId == chan.Id) && meas.IsFirstSegmentMeasurement()))
                            {
                                thisModuleChannels.Add(chan);
                            }
                        }
                    }, 0);

                    // reset the selected channel id, if it is no longer available
                    if (!SelectedChannelId.Equals(Guid.Empty))
                    {
                        // If the selected channel is no longer in the Store or not in the list
                        // just built, the selection is cleared through the SelectedChannelId
                        // setter. That also clears both measurement ids and raises notifications,
                        // so reading this getter can change the record.
                        Channel chanById = Store.All<Channel>(new Channel()).FirstOrDefault(ch => ch.Id == SelectedChannelId);
                        if (chanById.IsNull() || !thisModuleChannels.Select(c => c.Id).Contains(chanById.Id))
                            SelectedChannelId = Guid.Empty;
                    }
                }
                return thisModuleChannels;
            }
            set { } // do Nothing!
        }

        /// <summary>
        /// check the channel to see if it's nonzero and in the correct module/control set
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        private Advisory CheckAssignedChannel(IStore store)
        {
            // The checks run in order and only the first one that fails sets the message. An
            // Advisory is always returned; its message stays empty when every check passes. The
            // channel is looked up through the store argument, while the measurement check uses
            // the instance Store.
            string alertString = string.Empty;
            var selectedChannel = store.All<Channel>(new Channel()).FirstOrDefault(ch => ch.Id == this.SelectedChannelId);

            // Check if nothing is selected in the channel selector
            if (SelectedChannelId.Equals(Guid.Empty))
                alertString = SegmentBlockAssignedChannelEmpty.Translate();

            // Check if the selected channel id is invalid
            else if (selectedChannel.IsNull() )
                alertString = SegmentBlockAssignedChannelInvalid.Translate();
            else if (selectedChannel.ModuleId != this.ModuleId)
                alertString = SegmentBlockAssignedChannelNotOnSameModule.Translate();
            else if (!Store.All<Measurement>(new Measurement()).Any(meas =>
                meas.ParentId == selectedChannel.Id && meas.IsFirstSegmentMeasurement()))
                alertString = SegmentBlockAssignedChannelHasNoSegments.Translate();

            return new Advisory(this.Id, "SegmentBlock", alertString, SegmentBlockAssignedChannelInvalid, typeof(SegmentBlock));
        }

        /// <summary>
        /// Builds its message when any reachable segment block differs from this one in
        /// BypassVotesTrue or NotOKVotesTrue. The store argument is not used.
        /// </summary>
        private Advisory CheckRelatedSegmentBlocksVotesTrueSettings(IStore store)
        {
            string alertString = string.Empty;

            // The related list includes this block itself, which always matches. For example, if
            // this block has BypassVotesTrue true and a block linked through operator blocks has
            // it false, the message is set.
            if (GetRelatedSegmentBlocks().Any(s => s.BypassVotesTrue != this.BypassVotesTrue || s.NotOKVotesTrue != this.NotOKVotesTrue))
                alertString = SegmentsInSameTreeHaveDifferentVotesTrueSettings.Translate();

            return new Advisory(this.Id, "SegmentBlock", alertString, SegmentsInSameTreeHaveDifferentVotesTrueSettings, typeof(SegmentBlock));
        }

        /// <summary>
        /// Starts from this block's operator blocks and walks the operator-block graph. It collects
        /// every segment block attached to any operator block it reaches. The visited list is
        /// shared across the loop, so the walks from different starting blocks skip each other's
        /// work.
        /// </summary>
        private List<SegmentBlock> GetRelatedSegmentBlocks()
        {
            List<SegmentBlock> relatedSegmentBlocks = new List<SegmentBlock> { this };
            List<OperatorBlock> processedOperatorBlocks = new List<OperatorBlock>();

            // Use the input/output operatorblocks to find more segmentblocks
            foreach (OperatorBlock opBlock in OperatorBlocks)
            {
                processedOperatorBlocks.Add(opBlock);
                FindRelatedBlocks(opBlock, ref relatedSegmentBlocks, ref processedOperatorBlocks);
            }

            return relatedSegmentBlocks;
        }

        /// <summary>
        /// Depth-first search. It gathers ob's input and output operator blocks and recurses into
        /// each one not yet visited, then adds ob's own segment blocks that are not already in the
        /// list.
        /// </summary>
        private void FindRelatedBlocks(OperatorBlock ob, ref List<SegmentBlock> segmentblocks, ref List<OperatorBlock> operatorBlocks)
        {
            List<OperatorBlock> newOperatorBlock = new List<OperatorBlock>();
            newOperatorBlock.AddRange(ob.InputOperatorBlocks);
            newOperatorBlock.AddRange(ob.OutputOperatorBlocks);

            foreach (OperatorBlock opBlock in newOperatorBlock)
            {
                // Only handle operatorblocks that have not already been looked at
                if (operatorBlocks.All(o => o.Id != opBlock.Id))
                {
                    operatorBlocks.Add(opBlock);
                    FindRelatedBlocks(opBlock, ref segmentblocks, ref operatorBlocks);
                }
            }

            foreach (SegmentBlock sb in ob.SegmentBlocks)
            {
                // Contains uses SegmentBlock equality, which keeps the same block from being added
                // twice when several operator blocks share it.
                if(!segmentblocks.Contains(sb))
                {
                    segmentblocks.Add(sb);
                }
            }
        }

        /// <summary>
        /// check if the value of NumAdjacentSegments is in the correct range
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        private Advisory CheckAdjacentSegmentNumber(IStore store)
        {
            string alertString = string.Empty;
            // Checked only when a channel is selected. The upper bound is the channel's count of
            // first-segment plus other-segment measurements.
            if (!SelectedChannelId.Equals(Guid.Empty))
            {
                int numberOfSegments = store.All<Measurement>(new Measurement()).Count(m =>
                    (m.ParentId == SelectedChannelId && (m.IsFirstSegmentMeasurement() || m.IsOthersSegmentMeasurement())));

                // A channel with no segment measurements falls back to the default bound. For
                // example, 0 segments gives a range of 1 to 8.
                numberOfSegments = numberOfSegments < 1 ?  DefaultMaxNumCongiguousSegments : numberOfSegments;

                if (!NumAdjacentSegments.IsInRange(1, numberOfSegments, true))
                {

                    // The message is formatted with the bounds 1 and numberOfSegments. For
                    // example, with 6 segments and NumAdjacentSegments set to 7, the message
                    // reports 1 and 6.
                    alertString = string.Format(SegmentBlockAdjacentSegmentNumberOutOfBounds.Translate(), 1, numberOfSegments);
                }
            }

            return new Advisory(this.Id, "SegmentBlock", alertString, SegmentBlockAdjacentSegmentNumberOutOfBounds, typeof(SegmentBlock));
        }

        private Advisory CheckNumRevsNumber(IStore store)
        {
            string alertString = string.Empty;
            // Checked only when a channel is selected. The bounds are 1 and
            // DefaultMaxNumSequentialRevs, and the store argument is not used.
            if (!SelectedChannelId.Equals(Guid.Empty) && !NumSequentialRevs.IsInRange(1, DefaultMaxNumSequentialRevs, true))
            {
                alertString = string.Format(SegmentBlockNumberOfRevsOutOfBounds.Translate(), 1, DefaultMaxNumSequentialRevs);
            }

            return new Advisory(this.Id, "SegmentBlock", alertString, SegmentBlockNumberOfRevsOutOfBounds, typeof(SegmentBlock));
        }

        /// <summary>
        /// Returns the four checks on this block. It then adds the voting-flag check of every
        /// segment block in the Store with the same ModuleId. If this block is stored, its own
        /// voting check appears twice.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            List<Func<IStore, Advisory>> result = new List<Func<IStore, Advisory>>
            {
                CheckRelatedSegmentBlocksVotesTrueSettings,
                CheckAssignedChannel,
                CheckAdjacentSegmentNumber,
                CheckNumRevsNumber
            };

            // The method groups bind to each block instance, so each added check walks the graph
            // from that block.
            foreach (SegmentBlock block in Store.All<SegmentBlock>(new SegmentBlock()).Where(sb => sb.ModuleId == ModuleId))
            {
                result.Add(block.CheckRelatedSegmentBlocksVotesTrueSettings);
            }

            return result;
        }
    }
}
