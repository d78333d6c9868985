/*
 * Presents each bearing as a view record carrying the train and case-number tag names of its first
 * channel, plus a flag for whether the bearing is stored or only suggested. GetQuery wires the
 * view into a custom record query. In that query, All builds the full list from the repository and
 * ConvertFrom wraps a single Bearing record. All walks channels that have an asset path, emitting
 * one view per stored bearing and proposing unsaved bearings for channel pairs that have none,
 * then appends every stored bearing not yet emitted. ViewName and AvailableBearingChannels return
 * values only when UseActiveRecord is set.
 */
using Autofac.Integration.Wcf;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [Composite, ProtoContract]
    public class BearingRecordView : Record, IViewSelectable
    {
        Bearing bearing;
        /// <summary>
        /// Protobuf field numbers 1 to 4 identify these members on the wire; renumbering them
        /// breaks reading data serialized earlier.
        /// </summary>
        [DataMember, ProtoMember(1)]
        public Bearing Bearing
        {
            get { return bearing; }
            set { base.Set(ref this.bearing, value, "Bearing"); }
        }

        /// <summary>
        /// False only for views that All builds as suggestions for a channel pair with no stored
        /// bearing; every other construction path in this class sets it true.
        /// </summary>
        bool isCustomBearing;
        [DataMember, ProtoMember(2)]
        public bool IsCustomBearing
        {
            get { return this.isCustomBearing; }
            set { this.Set(ref this.isCustomBearing, value, "IsCustomBearing"); }
        }

        /// <summary>
        /// Both names start empty, and the builders here fall back to an empty string whenever the
        /// matching tag is missing.
        /// </summary>
        string trainName = string.Empty;
        [DataMember, ProtoMember(3)]
        public string TrainName
        {
            get { return this.trainName; }
            set { base.Set(ref this.trainName, value, "TrainName"); }
        }

        string caseName = string.Empty;
        [DataMember, ProtoMember(4)]
        public string CaseName
        {
            get { return this.caseName; }
            set { base.Set(ref this.caseName, value, "CaseName"); }
        }

        public override IList<Record> GetItems()
        {
            // The view itself always comes first; the bearing is handed to Append only when one is
            // set.
            List<Record> items = new List<Record> { this };

            if (Bearing.IsNotNull())
                items.Append(Bearing);

            return items;
        }

        protected override IQueryableRecord GetQuery()
        {
            // Gives the query the underlying record type, All for building the whole list, a
            // selector naming the bearing behind each view, and ConvertFrom for wrapping one
            // Bearing record.
            return new CustomRecordQuery<BearingRecordView>(
                this,
                typeof(Bearing),
                this.All,
                _ => new List<Record> { _.Bearing },
                ConvertFrom);
        }

        IEnumerable<BearingRecordView> All(IRepository repo)
        {
            // records holds every channel and is used to look up pairs; availableChannels keeps
            // only channels whose AssetPath is non-empty, and only these drive the first loop.
            var records = repo.All<Channel>().ToList().ConvertAll<Record>(ch => ch);
            var availableChannels = repo.All<Channel>().ToList().Where(ch => ch.AssetPath.IsNotNullOrEmpty()).ToList();
            var bearings = repo.All<Bearing>();
            // Both maps index bearings by the channel they reference, skipping empty ids;
            // ToDictionary throws if two bearings share the same first (or second) channel id.
            var bearingFirstChannelMap = bearings.Where(b => b.FirstChannelId.RawGuid != Guid.Empty).ToDictionary(b => b.FirstChannelId);
            var bearingSecondChannelMap = bearings.Where(b => b.SecondChannelId.RawGuid != Guid.Empty).ToDictionary(b => b.SecondChannelId);
            // Tags are keyed by type and source id, so each lookup finds at most one tag per type
            // and channel; a missing tag leaves the out variable null.
            var tagMap = repo.All<Tag>().ToDictionary(t => Tuple.Create(t.TagTypeId, t.SourceId));

            // usedBearings keeps a stored bearing from being emitted once per channel it
            // references; suggestedChannels records the partner of each suggestion so a pair is
            // proposed only once.
            var usedBearings = new List<Guid>();
            var suggestedChannels = new List<Guid>();
            var result = new List<BearingRecordView>();

            foreach (var channel in availableChannels)
            {
                Tag train, dSeries;
                tagMap.TryGetValue(Tuple.Create(Tag.KnownType.Train, channel.Id), out train);
                tagMap.TryGetValue(Tuple.Create(Tag.KnownType.CaseNumber, channel.Id), out dSeries);

                Bearing v1Bearing, v2Bearing;
                bearingFirstChannelMap.TryGetValue(channel.AssetId(), out v1Bearing);
                bearingSecondChannelMap.TryGetValue(channel.AssetId(), out v2Bearing);
                Bearing bearing;

                BearingRecordView view = null;
                // A channel referenced by no bearing may receive a suggestion. A channel found in
                // both maps matches none of the three branches, so its bearings are left to the
                // final loop.
                if (v1Bearing.IsNull() && v2Bearing.IsNull())
                {
                    var pairedChannel = ChannelPairHelper.GetPairForThisChannel(channel, records);

                    // For paired channels A then B with no bearings, A creates the suggestion and
                    // stores B's id; when the loop reaches B, that id is found and B is skipped.
                    if (pairedChannel.IsNotNull() && suggestedChannels.Contains(channel.Id).Not())
                    {
                        // The suggestion is also dropped when any bearing already references the
                        // partner channel by id.
                        if (bearings.FirstOrDefault(b => b.FirstChannelId == pairedChannel.Id ||
                            b.SecondChannelId == pairedChannel.Id).IsNull())
                        {
                            // The new bearing gets a fresh id and an empty module id and is not
                            // saved here; the current channel becomes its first channel and the
                            // partner its second.
                            bearing = new Bearing
                            {
                                Id = Guid.NewGuid(),
                                Name = "Bearing".Translate(),
                                FirstChannelId = channel.AssetId(),
                                SecondChannelId = pairedChannel.AssetId(),
                                ModuleId = Guid.Empty
                            };

                            view = new BearingRecordView
                            {
                                Id = bearing.Id,
                                Bearing = bearing,
                                IsCustomBearing = false,
                                TrainName = train.IsNotNull() ? train.TagName : string.Empty,
                                CaseName = dSeries.IsNotNull() ? dSeries.TagName : string.Empty
                            };

                            suggestedChannels.Add(pairedChannel.Id);
                        }
                    }
                }
                else if (v1Bearing.IsNotNull() && v2Bearing.IsNull())
                {
                    // A stored bearing found through either map yields one view, marked custom,
                    // the first time any of its channels is reached.
                    bearing = v1Bearing;
                    if (usedBearings.Contains(bearing.Id).Not())
                    {
                        view = new BearingRecordView
                        {
                            Id = bearing.Id,
                            Bearing = bearing,
                            IsCustomBearing = true,
                            TrainName = train.IsNotNull() ? train.TagName : string.Empty,
                            CaseName = dSeries.IsNotNull() ? dSeries.TagName : string.Empty
                        };

                        usedBearings.Add(bearing.Id);
                    }
                }
                else if (v1Bearing.IsNull() && v2Bearing.IsNotNull())
                {
                    bearing = v2Bearing;
                    if (usedBearings.Contains(bearing.Id).Not())
                    {
                        view = new BearingRecordView
                        {
                            Id = bearing.Id,
                            Bearing = bearing,
                            IsCustomBearing = true,
                            TrainName = train.IsNotNull() ? train.TagName : string.Empty,
                            CaseName = dSeries.IsNotNull() ? dSeries.TagName : string.Empty
                        };

                        usedBearings.Add(bearing.Id);
                    }
                }

                if (view.IsNotNull())
                {
                    result.Add(view);
                }
            }

            // Adds stored bearings not reached through an available channel, such as those whose
            // channels lack an asset path or whose channel matched both maps.
            foreach (var bearing in bearings.ToList())
            {
                if (usedBearings.Contains(bearing.Id).Not())
                {
                    Tag train = null;
                    Tag dSeries = null;
                    // Tags come from the first channel only; with an empty first channel id both
                    // names stay empty.
                    if (bearing.FirstChannelId.RawGuid != Guid.Empty)
                    {
                        tagMap.TryGetValue(Tuple.Create(Tag.KnownType.Train, (Guid)bearing.FirstChannelId), out train);
                        tagMap.TryGetValue(Tuple.Create(Tag.KnownType.CaseNumber, (Guid)bearing.FirstChannelId), out dSeries);
                    }

                    var view = new BearingRecordView
                    {
                        Id = bearing.Id,
                        Bearing = bearing,
                        IsCustomBearing = true,
                        TrainName = train.IsNotNull() ? train.TagName : string.Empty,
                        CaseName = dSeries.IsNotNull() ? dSeries.TagName : string.Empty
                    };

                    usedBearings.Add(bearing.Id);
                    result.Add(view);
                }
            }

            return result;
        }

        private static BearingRecordView ConvertFrom(IRepository repo, Record rec)
        {
            // rec is expected to be a Bearing; the as-cast yields null for any other record type.
            var bearingRecord = rec as Bearing;
            // Only firstChannel feeds the result: when no channel matches the first channel id,
            // tag lookup is skipped and both names stay empty.
            var firstChannel = repo.All<Channel>().FirstOrDefault(ch => bearingRecord.FirstChannelId == ch.Id);
            var secondChannel = repo.All<Channel>().FirstOrDefault(ch => bearingRecord.SecondChannelId == ch.Id);

            Tag train = null;
            Tag dSeries = null;
            if (firstChannel.IsNotNull())
            {
                var tags = repo.All<Tag>();
                train = tags.FirstOrDefault(t => t.TagTypeId == Tag.KnownType.Train && t.SourceId == firstChannel.Id);
                dSeries = tags.FirstOrDefault(t => t.TagTypeId == Tag.KnownType.CaseNumber && t.SourceId == firstChannel.Id);
            }

            // Unlike the suggestions in All, a converted record is always marked as a custom
            // bearing.
            return new BearingRecordView
            {
                Id = bearingRecord.Id,
                Bearing = bearingRecord,
                IsCustomBearing = true,
                TrainName = train.IsNotNull() ? train.TagName : string.Empty,
                CaseName = dSeries.IsNotNull() ? dSeries.TagName : string.Empty
            };
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string ViewName
        {
            // Returns the bearing name only when UseActiveRecord is set and a bearing is present,
            // otherwise an empty string.
            get
            {
                string currentView = string.Empty;
                if (this.UseActiveRecord && this.Bearing.IsNotNull())
                {
                    currentView = this.Bearing.Name;
                }

                return currentView;
            }
        }

        /// <summary>
        /// A plain per-instance value starting empty; nothing here derives it from the bearing.
        /// </summary>
        public override string DisplayPath
        {
            get;
            set;
        } = string.Empty;

        /// <summary>
        /// Static, so one instance is shared by every view: the first access with UseActiveRecord
        /// set builds it with that view's Store, and later views reuse it.
        /// </summary>
        private static ViewModel<Channel> availableBearingChannels;
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public ViewModel<Channel> AvailableBearingChannels
        {
            get
            {
                if (this.UseActiveRecord)
                {
                    // Starts from radial vibration channels and filters out phase trigger,
                    // simulated phase trigger and temperature channel types; the filter ignores
                    // its second argument.
                    if (availableBearingChannels.IsNull())
                        availableBearingChannels = new AvailableConfigChannels("BearingChannels",
                                                                               this.Store,
                                                                               Channel.RadialVibrationChannelType,
                                                                               "NoneWord",
                                                                               (c, s) => { return c.TypeId != Channel.PhaseTriggerChannelType && c.TypeId != Channel.SimulatedPhaseTriggerChannelType && c.TypeId != Channel.TemperatureChannelType; });

                    return availableBearingChannels;
                }

                // Without UseActiveRecord no list is offered and null is returned.
                return null;
            }
        }
    }
}
