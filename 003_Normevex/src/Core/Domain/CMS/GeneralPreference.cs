/*
 * Holds one user's display and query preferences as a Record that is written through protobuf and
 * data contracts. Enum settings that are protobuf-ignored travel as int proxy properties, and the
 * proxy setters route through the enum properties. Several setters couple or constrain values: the
 * NX setter leaves exactly one of the three show flags true, AutoScaleBehavior rewrites
 * UsePeakHold, and the trace and revolution counts are held at 1 or more. GetGlobalPreference
 * reads the stored instance from the UI store and falls back to a default instance.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain.CMS
{
    [Serializable]
    [ProtoContract]
    public class GeneralPreference : Record
    {
        /// <summary>
        /// These initializers are the defaults a fresh instance carries, including the fallback
        /// that GetGlobalPreference returns: two-year range, updating on, eight traces and eight
        /// orbit revolutions.
        /// </summary>
        private QueryTimeRange queryRange = QueryTimeRange.TwoYears;
        private bool useFullHeaders;
        private ChannelPairOrder channelPairOrder;
        private bool isShow1x;
        private bool isShow2x;
        private bool isShowNx;
        private bool isShowAllTrendMeasurements;
        private bool showDataAnnotations;
        private bool isStateBased;
        private bool isUpdating = true;
        private PlaybackDuration playbackDuration = PlaybackDuration.OneHundredEightySeconds;
        private AutoScaleBehaviors autoScaleBehavior;
        private int maximumTraces = 8;
        private int orbitRevolutions = 8;
        private bool usePeakHold;
        private SortRules sortRule;
        private bool isAutoScaled;
        private PageLayout plotLayout;
        private string selectedStateFilter = string.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<GeneralPreference>(this);
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public QueryTimeRange QueryRange
        {
            get => queryRange;
            set => Set(ref queryRange, value);
        }

        [IgnoreDataMember]
        [ProtoMember(1)]
        public int QueryRangeInDays
        {
            get => (int)QueryRange;
            set => QueryRange = (QueryTimeRange)value;
        }

        /// <summary>
        /// IsRequired makes protobuf-net write this bool even when it is false; otherwise a stored
        /// false would be left out and the field initializer's true would come back on read.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(2, IsRequired = true)]
        public bool IsUpdating
        {
            get => isUpdating;
            set => Set(ref isUpdating, value);
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public PlaybackDuration PlaybackDuration
        {
            get => playbackDuration;

            set => Set(ref playbackDuration, value);
        }

        [IgnoreDataMember]
        [ProtoMember(3)]
        public int PlaybackDurationInSeconds
        {
            get => (int)PlaybackDuration;
            set => PlaybackDuration = (PlaybackDuration)value;
        }

        [IgnoreDataMember]
        [ProtoMember(4)]
        public bool UseFullHeader
        {
            get => useFullHeaders;
            set => Set(ref useFullHeaders, value);
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public ChannelPairOrder ChannelPairOrder
        {
            get => channelPairOrder;
            set => Set(ref channelPairOrder, value);
        }

        [IgnoreDataMember]
        [ProtoMember(5)]
        public int ChannelPairOrderSelection
        {
            get => (int)ChannelPairOrder;
            set => ChannelPairOrder = (ChannelPairOrder)value;
        }

        [DataMember]
        [ProtoMember(6)]
        public bool IsShow1x
        {
            get => isShow1x;
            set => Set(ref isShow1x, value);
        }

        [DataMember]
        [ProtoMember(7)]
        public bool IsShow2x
        {
            get => isShow2x;
            set => Set(ref isShow2x, value);
        }

        [DataMember]
        [ProtoMember(8)]
        public bool IsShowNx
        {
            get => isShowNx;
            set => Set(ref isShowNx, value);
        }

        /// <summary>
        /// Values below 1 are clamped, so setting 0 or -5 stores 1, while 12 is kept as given.
        /// </summary>
        [ProtoMember(9)]
        public int MaximumTraces
        {
            get => maximumTraces;
            set => Set(ref maximumTraces, Math.Max(1, value));
        }

        /// <summary>
        /// Clamped the same way as MaximumTraces, so at least one revolution is always stored.
        /// </summary>
        [ProtoMember(10)]
        public int OrbitRevolutions
        {
            get => orbitRevolutions;
            set => Set(ref orbitRevolutions, Math.Max(1, value));
        }

        [DataMember]
        [ProtoMember(11)]
        public bool IsShowAllTrendMeasurements
        {
            get => isShowAllTrendMeasurements;
            set => Set(ref isShowAllTrendMeasurements, value);
        }

        [DataMember]
        [ProtoMember(12)]
        public bool ShowDataAnnotations
        {
            get => showDataAnnotations;
            set => Set(ref showDataAnnotations, value);
        }

        [DataMember]
        [ProtoMember(13)]
        public bool IsStateBased
        {
            get => isStateBased;
            set => Set(ref isStateBased, value);
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public NXFilters NX
        {
            // When several flags are set, the first one wins in the order 1x, 2x, Nx: with
            // IsShow2x and IsShowNx both true this returns Filter2X. With none set, it keeps the
            // initial Filter1X.
            get
            {
                var filter = NXFilters.Filter1X;
                if (IsShow1x)
                {
                    filter = NXFilters.Filter1X;
                }
                else if(IsShow2x)
                {
                    filter = NXFilters.Filter2X;
                }
                else if(IsShowNx)
                {
                    filter = NXFilters.FilterNX;
                }
                return filter;
            }
            set
            {
                // The default branch covers Filter1X and any value not listed, such as an unknown
                // integer cast through NXId, and turns on 1x only.
                switch(value)
                {
                    default:
                        IsShow1x = true;
                        IsShow2x = false;
                        IsShowNx = false;
                        break;
                    case NXFilters.Filter2X:
                        IsShow1x = false;
                        IsShow2x = true;
                        IsShowNx = false;
                        break;
                    case NXFilters.FilterNX:
                        IsShow1x = false;
                        IsShow2x = false;
                        IsShowNx = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Neither NX nor NXId is serialized; the choice persists through the three show flags in
        /// protobuf fields 6 to 8.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public int NXId
        {
            get => (int)NX;
            set { NX = (NXFilters)value; }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public AutoScaleBehaviors AutoScaleBehavior
        {
            get => autoScaleBehavior;
            set 
            {
                Set(ref autoScaleBehavior, value);
                // Every assignment overwrites UsePeakHold: AutoAll turns it on and any other
                // behavior turns it off. UsePeakHold is proto field 15, after this behavior's
                // field 14, and is always written, so a stream in field order restores the stored
                // UsePeakHold after this setter has run.
                UsePeakHold = autoScaleBehavior == AutoScaleBehaviors.AutoAll;
            }
        }

        [IgnoreDataMember]
        [ProtoMember(14)]
        public int AutoScaleBehaviorId
        {
            get => (int)AutoScaleBehavior;
            set => AutoScaleBehavior = (AutoScaleBehaviors)value;
        }

        [DataMember]
        [ProtoMember(15, IsRequired = true)]
        public bool UsePeakHold
        {
            get => usePeakHold;
            set => Set(ref usePeakHold, value);
        }

        [DataMember]
        [ProtoMember(16)]
        public string SelectedStateFilter
        {
            get => selectedStateFilter;
            set => Set(ref selectedStateFilter, value);
        }

        /// <summary>
        /// An empty filter name, the default, means no state filter is active.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool IsStateFilterActive => !selectedStateFilter.IsNullOrEmpty();

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public SortRules SortRule
        {
            get => sortRule;
            set => Set(ref sortRule, value);
        }

        [DataMember]
        [ProtoMember(17)]
        public int SortRuleId
        {
            get => (int)SortRule;
            set => SortRule = (SortRules)value;
        }

        [DataMember]
        [ProtoMember(18)]
        public bool IsAutoScaled
        {
            get => isAutoScaled;
            set => Set(ref isAutoScaled, value);
        }

        [DataMember]
        [ProtoMember(20)]
        public PageLayout PageLayout
        {
            get => plotLayout;
            set => Set(ref plotLayout, value);
        }

        /// <summary>
        /// Returns the single stored preference from the UI store (where the general preference
        /// view model, the page layout and the data store keep it) when that store is present and
        /// open; otherwise returns a fresh default instance, so callers never receive null.
        /// </summary>
        public static GeneralPreference GetGlobalPreference()
        {
            GeneralPreference globalPreference = null;
            if (Client.Helpers.All.AllStores != null &&
                Client.Helpers.All.AllStores.TryGetValue(Stores.Ui, out IStore store) &&
                store.IsOpen)
            {
                // Tells an attached debugger that evaluating this getter, for example in a watch
                // window, may depend on other threads; without a debugger it has no effect.
                Debugger.NotifyOfCrossThreadDependency();
                // SingleOrDefault gives null when the store holds no GeneralPreference, which
                // leads to the fallback below, and throws if it holds more than one.
                globalPreference = store.All(new GeneralPreference()).SingleOrDefault();
            }

            // The fallback instance is only created here and is not added to the store.
            return globalPreference ?? new GeneralPreference();
        }
    }
}
