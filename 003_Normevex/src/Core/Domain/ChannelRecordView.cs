/*
 * Gathers one stored channel and the records tied to it (transducer, module, train and case tags,
 * phase trigger, process variable, throw, position, pairing relationship, contact, bearing) into a
 * single composite view that can be serialized, searched and edited. The static All and
 * ConvertFrom build these views from a repository by matching each related record against the
 * channel's id or transducer id. GetQuery hands the same two functions to a CustomRecordQuery.
 * Other properties work out choice lists for the UI (transducer power, phase triggers, channel
 * templates, train tags, lead transducer) from the active Store, and some of them are kept in
 * fields or go through Resolve and Cache. Linearization segments are separate stored records keyed
 * by channel id, which NumLinSegments and UseLinearization grow or shrink through
 * AdjustLinearizationSegments before calling Store.Update.
 */
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Newtonsoft.Json;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using SubSonic.SqlGeneration.Schema;
using static Normevex.Core.Client.Helpers.All;

namespace Normevex.Core.Domain
{
    [Composite]
    [ProtoContract]
    public partial class ChannelRecordView : Record, IViewSelectable
    {
        private Channel channel;
        private Transducer transducer;
        private Module module;
        private Tag train;
        private Tag _case;
        private PhaseTrigger phaseTrigger;
        private ProcessVariable processVariable;
        private RecipThrow _throw;
        private Position position;
        private Contact discreteContact;
        private RollingElementBearing bearing;
        /// <summary>
        /// Built lazily by AvailableTransducerPower and kept out of the data contract, so a
        /// deserialized view starts without it and rebuilds it on first read.
        /// </summary>
        [IgnoreDataMember]
        private ObservableCollection<KeyValuePair<Int32, string>> availableTransducerPower;
        /// <summary>
        /// Static, so every view shares one list. It stays null until AllPhaseTriggers is read
        /// while an Edit store is registered.
        /// </summary>
        private static ViewModel<Channel> availablePhaseTriggers;
        /// <summary>
        /// Filled once by AvailableLeadTransducerChannels. After that it is not rebuilt, even if
        /// Channel or its DualChannel changes later.
        /// </summary>
        private ObservableCollection<Channel> availableLeadTransducers;
        public bool AllowPartial { get; set; }
        /// <summary>
        /// The ProtoMember numbers 1 to 12 are the protobuf field tags. Renumbering or reusing one
        /// changes how previously serialized views are read back.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Channel Channel
        {
            get { return channel; }
            set { Set(ref channel, value); }
        }
        /// <summary>
        /// Reading this dereferences Transducer without a check, so a view whose Transducer is null
        /// cannot be read through this property.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public TransducerPower SafePower
        {
            get { return Transducer.Power; }
            set 
            { 
                // A value is written only when it is one of the keys offered by
                // AvailableTransducerPower. For example, on a module whose list holds the five
                // wired and coil options, a Thermocouple value is dropped. The notification still
                // fires in every case, so bindings read the getter again and show the stored
                // power.
                if (UseActiveRecord && AvailableTransducerPower.Any(tuple => tuple.Key == (Int32) value))
                {
                    Transducer.PowerId = (Int32)value;
                }
                Notify("SafePower");
            }
        }
        [DataMember]
        [ProtoMember(2)]
        public Transducer Transducer
        {
            get { return transducer; }
            set { Set(ref transducer, value); }
        }
        [DataMember]
        [ProtoMember(3)]
        public Module Module
        {
            get { return module; }
            set { Set(ref module, value); }
        }
        [DataMember]
        [ProtoMember(4)]
        public Tag Train
        {
            get { return train; }
            set { Set(ref train, value); }
        }
        [DataMember]
        [ProtoMember(5)]
        public Tag Case
        {
            get { return _case; }
            set { Set(ref _case, value); }
        }
        [DataMember]
        [ProtoMember(6)]
        public PhaseTrigger PhaseTrigger
        {
            get { return phaseTrigger; }
            set { Set(ref phaseTrigger, value); }
        }
        [DataMember]
        [ProtoMember(7)]
        public ProcessVariable ProcessVariable
        {
            get { return processVariable; }
            set { Set(ref processVariable, value); }
        }
        [DataMember]
        [ProtoMember(8)]
        public RecipThrow Throw
        {
            get { return _throw; }
            set { Set(ref _throw, value); }
        }
        [DataMember]
        [ProtoMember(9)]
        public Position Position
        {
            get { return position; }
            set { Set(ref position, value); }
        }
        /// <summary>
        /// Unlike the other members, this is a plain auto-property. Assigning it raises no change
        /// notification.
        /// </summary>
        [DataMember]
        [ProtoMember(10)]
        public Relationship Pair { get; set; }
        [DataMember]
        [ProtoMember(11)]
        public Contact DiscreteContact
        {
            get { return discreteContact; }
            set { Set(ref discreteContact, value); }
        }
        [DataMember]
        [ProtoMember(12)]
        public RollingElementBearing Bearing
        {
            get { return bearing; }
            set
            {
                Set(ref bearing, value);
                // After the field is replaced, the new bearing is asked to raise its own
                // notification. A null bearing is skipped.
                bearing.IsNotNull().If(() => bearing.Notify());
            }
        }

        /// <summary>
        /// Returns the query's items with this view added as the last entry.
        /// </summary>
        public override IList<Record> GetItems()
        {
            return Query.Items.ToList().Append(this);
        }
        protected override IQueryableRecord GetQuery()
        {
            // The query is rooted on the Channel type. It loads views with All, converts single
            // records with ConvertFrom, and uses the selector to list the member records of each
            // view in this order. Bearing is not among the records the selector lists.
            return new CustomRecordQuery<ChannelRecordView>(this, typeof (Channel), All, view => new List<Record>
                {
                    view.Channel
                }
                .Append(view.Transducer)
                .Append(view.Module)
                .Append(view.Train)
                .Append(view.Case)
                .Append(view.PhaseTrigger)
                .Append(view.ProcessVariable)
                .Append(view.Pair)
                .Append(view.Throw)
                .Append(view.Position)
                .Append(view.DiscreteContact),
                ConvertFrom);
        }

        /// <summary>
        /// The channel table is materialized first and then converted entry by entry, so
        /// ConvertFrom queries the related tables again for every channel.
        /// </summary>
        private static IEnumerable<ChannelRecordView> All(SubSonic.Repository.IRepository repo)
        {
            // One view per stored channel.
            return repo.All<Channel>().ToList().ConvertAll(c => ConvertFrom(repo, c));
        }

        /// <summary>
        /// rec must be a Channel. The as-cast gives null for any other record, and then reading
        /// channel.Id throws. Each related member is the first matching record, or null when none
        /// matches.
        /// </summary>
        private static ChannelRecordView ConvertFrom(SubSonic.Repository.IRepository repo, Record rec)
        {
            var channel = rec as Channel;
            var tags = repo.All<Tag>();
            var channelRecordView = new ChannelRecordView();
            // The view takes the channel's Id. AddSegment and ChannelLinearizationSegments rely on
            // this: segments written with the view's Id are read back by Channel.Id.
            channelRecordView.Id = channel.Id;
            channelRecordView.Channel = channel;
            channelRecordView.Transducer = repo.All<Transducer>().FirstOrDefault(t => channel.TransducerId == t.Id);
            channelRecordView.Module = repo.All<Module>().FirstOrDefault(m => channel.ModuleId == m.Id);
            // Train and case tags are matched by their type and by SourceId equal to the channel
            // id. Only the first match of each is kept.
            channelRecordView.Train = tags.Where(t => t.TagTypeId == (Int32) TagType.Train && t.SourceId == channel.Id).FirstOrDefault();
            channelRecordView.Case = tags.Where(t => t.TagTypeId == (Int32)TagType.MachineCase && t.SourceId == channel.Id).FirstOrDefault();
            
            // The process variable is matched through the channel's transducer id, not through the
            // channel id like the records below.
            channelRecordView.ProcessVariable = repo.All<ProcessVariable>().FirstOrDefault(pv => channel.TransducerId == pv.TransducerId);
            channelRecordView.Throw = repo.All<RecipThrow>().FirstOrDefault(rt => channel.Id == rt.ParentId);
            channelRecordView.PhaseTrigger = repo.All<PhaseTrigger>().FirstOrDefault(pt => channel.Id == pt.ChannelId);
            channelRecordView.Position = repo.All<Position>().FirstOrDefault(p => channel.Id == p.ChannelId);
            // Only a relationship of type id 7 that has the channel on either the parent or the
            // child side is taken. AvailableChannelTemplates uses the same literal.
            channelRecordView.Pair = repo.All<Relationship>().FirstOrDefault<Relationship>(r => ((r.ParentId == channel.Id) || (r.ChildId == channel.Id)) && r.RelationshipTypeId == 7);
            channelRecordView.DiscreteContact = repo.All<Contact>().FirstOrDefault<Contact>(ct => ct.ChannelId == channel.Id);
            return channelRecordView;
        }

        public ObservableCollection<KeyValuePair<Int32, string>> AvailableTransducerPower
        {
            // The list is only produced while UseActiveRecord holds. In that case it is built
            // once, on the first read where the field is still null and Store is set.
            get 
            {
                if (UseActiveRecord)
                {
                    (availableTransducerPower.IsNull() && Store.IsNotNull()).If(() =>
                        {
                            availableTransducerPower = new ObservableCollection<KeyValuePair<Int32, string>>();
                            // With a null module, or a module that matches neither type test
                            // below, the collection stays empty. It is still cached, so a module
                            // assigned later does not refill it.
                            if (module.IsNotNull())
                            {
                                // Each entry pairs the enum's integer value, which SafePower
                                // compares against, with its translated name for display.
                                if (ConfigurationRetrieve.IsModuleOfTypeUMM(module.TypeId))
                                {
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.ThreeWire, TransducerPower.ThreeWire.Name().Translate()));
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.TwoWire, TransducerPower.TwoWire.Name().Translate()));
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.ConstantCurrent, TransducerPower.ConstantCurrent.Name().Translate()));
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.MovingCoil, TransducerPower.MovingCoil.Name().Translate()));
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32) TransducerPower.HighImpedance, TransducerPower.HighImpedance.Name().Translate()));
                                }
                                else if (ConfigurationRetrieve.IsModuleOfTypeTMM(module.TypeId))
                                {
                                    // Modules that pass the TMM test get five options. Only the
                                    // exact TMM_TYPE_ID gets a sixth (ThermocoupleGrounded), so a
                                    // module that passes IsModuleOfTypeTMM with another type id
                                    // ends up with five entries.
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.TwoWireRtd, TransducerPower.TwoWireRtd.Name().Translate()));
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.ThreeWireRtd, TransducerPower.ThreeWireRtd.Name().Translate()));
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.FourWireRtd, TransducerPower.FourWireRtd.Name().Translate()));
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.Thermocouple, TransducerPower.Thermocouple.Name().Translate()));
                                    availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.ProcessVariable, TransducerPower.ProcessVariable.Name().Translate()));
                                    if (module.TypeId == ConfigurationRetrieve.TMM_TYPE_ID)
                                    {
                                        availableTransducerPower.Add(new KeyValuePair<int, string>((Int32)TransducerPower.ThermocoupleGrounded, TransducerPower.ThermocoupleGrounded.Name().Translate()));
                                    }
                                }
                            }
                        });
                    return availableTransducerPower;
                }
                else
                {
                    // Without active record, whatever the setter last stored is returned, which
                    // may be null.
                    return availableTransducerPower;
                }
            }
            set { Set(ref availableTransducerPower, value); }
        }

        public static ViewModel<Channel> AllPhaseTriggers
        {
            get {

                // The list is created on the first read that finds an Edit store in AllStores.
                // Until then every read returns null, and afterwards all views keep using the
                // store that was current at that moment.
                if (availablePhaseTriggers == null &&  AllStores.ContainsKey(Interfaces.Stores.Edit))
                {
                    availablePhaseTriggers = new AvailableConfigChannels("PhaseTriggers", AllStores[Interfaces.Stores.Edit], Channel.PhaseTriggerChannelType, "NoPhaseTriggerAssociation", (c, s) =>
                    {
                        // A channel is offered only when it has a PhaseTrigger and is not a local
                        // phase trigger. The query runs synchronously and is marked
                        // IgnoreNewDatabase.
                        return c.PhaseTrigger.IsNotNull() && c.IsLocalPhaseTrigger.Not();
                    })
                    {
                        IgnoreNewDatabase = true,
                        UseAsyncQuery = false
                    };
                }
                return availablePhaseTriggers;
            }
        }
        [IgnoreDataMember]
        [SubSonicIgnore]
        public ViewModel<Channel> AvailablePhaseTriggers
        {
            get 
            {
                // Returns the shared static list, building it on first read through
                // AllPhaseTriggers.
                return AllPhaseTriggers; 
            }
        }


        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public ObservableCollection<Channel> AvailableLeadTransducerChannels
        {
            get
            {
                // The two-entry list (this channel first, then its dual) is built only once
                // DualChannel is set. While DualChannel is null this returns null and tries again
                // on the next read. The setter below ignores assignments.
                if (availableLeadTransducers.IsNull() && Channel.DualChannel.IsNotNull())
                {
                    availableLeadTransducers = new ObservableCollection<Channel>();
                    availableLeadTransducers.Add(Channel);
                    availableLeadTransducers.Add(Channel.DualChannel);
                };
                return availableLeadTransducers;
            }
            set
            {
            }

        }
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Boolean SelectedLeadTransducerEnabled
        {
             get
             {
                 // False unless the view has a PhaseTrigger and the channel has a dual.
                 // Channel.Meta must be a ChannelType, or the IsDualChannel read throws.
                 if (PhaseTrigger.IsNotNull() && Channel.DualChannel.IsNotNull())
                     {
                     Channel.Clear();
                     Channel activeChannel;
                     Channel otherChannel;
                     ChannelType type = Channel.Meta as ChannelType;
                     // The active channel is this channel when its type has IsDualChannel set, and
                     // the dual otherwise. So the comparison below is true in the first case, and
                     // in the second case it holds only if the dual carries this channel's id.
                     if (type.IsDualChannel == false)                    
                         {
                         activeChannel = Channel.DualChannel;
                         otherChannel = Channel;
                         }
                     else
                         {
                         activeChannel = Channel;
                         otherChannel = Channel.DualChannel;
                         }
                     return Channel.Id == activeChannel.Id;
                     }
                 return false;
             }
             set
             {
             }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid SelectedLeadTransducerChannelId
        {
            get
            {
                // Stays Guid.Empty when there is no PhaseTrigger or no dual channel.
                Guid selectedChannelId = Guid.Empty;

                if (PhaseTrigger.IsNotNull() && Channel.DualChannel.IsNotNull())
                {
                    Channel.Clear();
                    Channel activeChannel;
                    Channel otherChannel;
                    ChannelType type = Channel.Meta as ChannelType;
                    if (type.IsDualChannel == false)
                    {
                        activeChannel = Channel.DualChannel;
                        otherChannel = Channel;
                    }
                    else
                    {
                        activeChannel = Channel;
                        otherChannel = Channel.DualChannel;
                    }

                    // The lead flag is read from the active channel's own PhaseTrigger. For
                    // example, when this channel is active and its trigger has IsLeadTransducer
                    // set, this channel's id is returned; in every other case the other channel's
                    // id is returned.
                    if (activeChannel.PhaseTrigger.IsNotNull() && (activeChannel.PhaseTrigger.IsLeadTransducer))
                    {
                        selectedChannelId = activeChannel.Id;
                    }
                    else
                    {
                        selectedChannelId = otherChannel.Id;
                    }
                }

                return selectedChannelId;
             }
             set
             {
                 // The setter picks the active and other channel with the same IsDualChannel rule
                 // as the getter, but writes the flag on this view's PhaseTrigger. It sets true
                 // for the active id and false for the other id, and any other value changes
                 // nothing.
                 if (PhaseTrigger.IsNotNull() && Channel.DualChannel.IsNotNull())
                 {
                     Channel activeChannel;
                     Channel otherChannel;
                     ChannelType type = Channel.Meta as ChannelType;
                     if (type.IsDualChannel == false)
                     {
                         activeChannel = Channel.DualChannel;
                         otherChannel = Channel;
                     }
                     else
                     {
                         activeChannel = Channel;
                         otherChannel = Channel.DualChannel;
                     }

                     if (value == activeChannel.Id)
                     {
                         PhaseTrigger.IsLeadTransducer = true;
                     }
                     else if (value == otherChannel.Id)
                     {
                         PhaseTrigger.IsLeadTransducer = false;
                     }
                 }
             }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string ChannelTypeName
        {
            get 
            {
                // Falls back to the channel's DisplayName when no available template has the
                // channel's TemplateId. Each read evaluates AvailableChannelTemplates.
                var channelTypeName = Channel.DisplayName;

                var channelTemplate = AvailableChannelTemplates.FirstOrDefault(x => x.Id == Channel.TemplateId);

                if (channelTemplate.IsNotNull())
                {
                    channelTypeName = channelTemplate.Name;
                }

                return channelTypeName;
            }
        }

        [IgnoreDataMember]
        public IEnumerable<ChannelTemplateRecord> AvailableChannelTemplates
        {
            get
            {
                // Looks for a relationship that has this channel on either side and is of type id
                // 7, HasDualChannel or HasPair. The first one found decides which paired templates
                // stay selectable.
                var currentPair = Store.All<Relationship>(new Relationship()).FirstOrDefault(r => ((r.ParentId == this.Channel.Id) || (r.ChildId == this.Channel.Id)) && 
                                                                                             ((r.RelationshipTypeId == 7) || r.TypeId == Relationship.HasDualChannel || r.TypeId == Relationship.HasPair));
                
                ChannelTemplateRecord pairedChannelTemplateParent = null;
                ChannelTemplateRecord pairedChannelTemplateChild = null;
                var allChannelTemplateRecords = Module.AvailableChannelTemplates.ToList();

                if (currentPair.IsNotNull())
                {
                    // The paired parent and child are looked up only among channels under the same
                    // parent as this channel. Each is then mapped to the module template whose
                    // channel type id equals that channel's TypeId.
                    var slotChannels = Store.All<Channel>(new Channel()).Where(c => c.ParentId == this.Channel.ParentId).ToList();
                    var parentChannel = slotChannels.FirstOrDefault(c => c.Id == currentPair.ParentId);

                    if (parentChannel.IsNotNull())
                    {
                        pairedChannelTemplateParent = allChannelTemplateRecords.FirstOrDefault(ct => (ct.Channel.Meta as ChannelType).Id == parentChannel.TypeId);
                    }

                    var childChannel = slotChannels.FirstOrDefault(c => c.Id == currentPair.ChildId);

                    if (childChannel.IsNotNull())
                    {
                        pairedChannelTemplateChild = allChannelTemplateRecords.FirstOrDefault(ct => (ct.Channel.Meta as ChannelType).Id == childChannel.TypeId);
                    }
                }
                
                return this.Resolve<ChannelTemplateRecord>(() =>
                            allChannelTemplateRecords.Where(c =>
                            {
                                Boolean addTemplate = false;

                                float maxChannels = (c.Channel.Meta as ChannelType).MaximumChannelPosition;
                                // A template is kept when this channel's Number is within the
                                // template type's MaximumChannelPosition. For example, channel 5
                                // against a maximum of 4 drops the template, unless it is the
                                // template of the paired parent or child found above.
                                if (channel.Number <= maxChannels)
                                {
                                    addTemplate = true;
                                }
                                else if ((pairedChannelTemplateParent.IsNotNull() && (c.Id == pairedChannelTemplateParent.Id)) || 
                                         (pairedChannelTemplateChild.IsNotNull() && (c.Id == pairedChannelTemplateChild.Id)))
                                {
                                    addTemplate = true;
                                }

                                return addTemplate;
                            })
                            .OrderBy(t => t.DisplayGroupName)
                                .ThenBy(t => t.Name),
                            "AvailableChannelTemplates");
            }
            set { Cache(value, "AvailableChannelTemplates"); }
        }
        [IgnoreDataMember]
        public IEnumerable<Tag> AvailableTrainAssetTags
        {
            get
            {
                IEnumerable<Tag> tags = new List<Tag>();
                
                // Without active record an empty list is returned and nothing is resolved.
                if (UseActiveRecord)
                {
                    // Train tags with a non-empty name are reduced by Tag.GetDistinctTags. A
                    // translated NoneWord entry is then appended as the last choice.
                    tags = this.Resolve<Tag>(() => Tag.GetDistinctTags(Store.All<Tag>(new Tag()).Where(t => t.TagType == TagType.Train &&
                                                                                                          t.TagName.Equals(String.Empty).Not()))
                                                    .ToList()
                                                    .Append(new Tag {Id = Guid.Empty, TagName = "NoneWord".Translate(), TagType = TagType.Train, SourceId = Guid.Empty}), 
                                    "AvailableTrainAssetTags");
                }

                return tags;
            }
            set { Cache(value, "AvailableTrainAssetTags"); }
        }
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public String PhaseTriggerName
        {
            get
            {
                // The name is looked up in the shared phase-trigger list only when an association
                // is set. Otherwise, or when no listed channel has that id, the translated
                // NoPhaseTriggerAssociation text is returned.
                if (UseActiveRecord &&
                    Channel.PhaseTriggerAssociation != Guid.Empty)
                {
                    var selectedPhaseTrigger = AvailablePhaseTriggers.Items.FirstOrDefault(r => r.Id == Channel.PhaseTriggerAssociation);

                    if (selectedPhaseTrigger != null)
                    {
                        return selectedPhaseTrigger.DisplayName;
                    }
                }

                return "NoPhaseTriggerAssociation".Translate();

            }
            set
            {
                if (UseActiveRecord &&
                    value != string.Empty)
                {
                    // The match is by display name, so two triggers with the same name resolve to
                    // the first. An empty string, or a name with no match, leaves the association
                    // unchanged.
                    var selectedPhaseTrigger = AvailablePhaseTriggers.Items.FirstOrDefault(r => r.DisplayName == value);

                    if (selectedPhaseTrigger != null)
                    {
                        Channel.PhaseTriggerAssociation = selectedPhaseTrigger.Id;
                    }
                }
            }
        }

        public override String ToSearchString(String criteria)
        {
            var addition = String.Empty;
            // Module type, module name, channel type and channel name are added only when both
            // Meta values are present. Each piece is followed by a space.
            if (Channel.Meta.IsNotNull() && Module.Meta.IsNotNull())
            {
                var typeName = Module.Meta.ToString();
                var moduleName = Module.Name;
                var channelTypeName = Channel.Meta.ToString();
                var channelName = Channel.Name;
                addition += typeName + " ";
                addition += moduleName + " ";
                addition += channelTypeName + " ";
                addition += channelName + " ";
            }

            if (criteria == "AssetFrameworkModel" ||
                criteria == "CMSAssetFrameworkModel" ||
                criteria == "CMSAssetFrameworkModelExceptFS")
            {
                var assetPath = this.Channel.AssetPath;
                addition += assetPath + " ";
            }

            // Train and Case are dereferenced without a check, so for these criteria both must be
            // set. For example, "Position" with both Metas present adds "ModType ModName ChanType
            // ChanName Train Case " after the base text.
            if (criteria == "AllChannels" ||
                criteria == "DetailChannels" ||
                criteria == "RealPhaseTrigger" ||
                criteria == "SimulatedPhaseTrigger" ||
                criteria == "Position" ||
                criteria == "ProcessVariable" ||
                criteria == "RodPosChannel" ||
                criteria == "Temperature" ||
                criteria == "CylPressChannel" ||
                criteria == "RecipVibrationChannel")
            {
                var trainName = Train.TagName;
                var caseName = Case.TagName;
                addition += trainName + " ";
                addition += caseName + " ";
            }

            // The base text is always built with empty criteria. The criteria here only select
            // which extra terms are appended.
            return base.ToSearchString(String.Empty) + " " + addition;
        }

        public override String ToString()
        {
            // Gives "Slot: s, Channel: c" from the UI numbers when the channel and its parent are
            // both present.
            if ( channel.IsNotNull() && channel.Parent.IsNotNull() )
                return "Slot: " + channel.Parent.SlotNumberUI.ToString() + ", Channel: " + channel.ChannelNumberUI.ToString();
            return base.ToString();
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Boolean IsExplicitChannelPairEnabled
        {
            get
            {
                // Loads every view from the Store and asks the pairing rules for this channel's A
                // and B views. If either is missing, pairing is not offered.
                var channelView = Store.All<ChannelRecordView>(new ChannelRecordView());
                var channelPair = GetPairableChannelViews(channelView, this);
                var aChannelView = channelPair.Item1;
                var bChannelView = channelPair.Item2;
                if (aChannelView.IsNull() || bChannelView.IsNull())
                    return false;
                var allPairs = Store.All<Relationship>(new Relationship()).Where(x => x.ParentId == aChannelView.Id && x.TypeId == Relationship.HasDualChannel);
                // An existing HasDualChannel relationship from A to B means the pair already
                // exists, so it is not offered again.
                foreach (var existingPair in allPairs)
                {
                    if (existingPair.IsNotNull() && existingPair.ChildId == bChannelView.Id)
                        return false;
                }
                if (aChannelView.Channel.IsActive && bChannelView.Channel.IsActive)
                {
                    // Even with both channels active, pairing is offered only from UI channel
                    // numbers 1 and 3. For example, number 2 returns false.
                    if (this.Channel.ChannelNumberUI == 1 || this.Channel.ChannelNumberUI == 3)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private Boolean IsLegacyPaired(ChannelRecordView aChannelView, ChannelRecordView bChannelView)
        {
            // Requires this channel to have a phase-trigger association and both views to be
            // present.
            if (this.Channel.PhaseTriggerAssociation != Guid.Empty && 
                aChannelView.IsNotNull() && 
                bChannelView.IsNotNull())
            {
                Boolean isSMaxChannels = Channel.IsSMaxChannelPair(aChannelView.Channel, bChannelView.Channel);


                // Both channels must share one phase-trigger association and have the same type or
                // form a pair that IsSMaxChannelPair accepts. Both types must pass
                // IsChannelLegacyPairSupported, and both channels must be active.
                if (aChannelView.Channel.PhaseTriggerAssociation == bChannelView.Channel.PhaseTriggerAssociation &&
                    (aChannelView.Channel.TypeId == bChannelView.Channel.TypeId | isSMaxChannels)  && 
                    ChannelPairHelper.IsChannelLegacyPairSupported(aChannelView.Channel.TypeId) && 
                    ChannelPairHelper.IsChannelLegacyPairSupported(bChannelView.Channel.TypeId) &&
                    aChannelView.Channel.IsActive && bChannelView.Channel.IsActive)
                {
                    return true;
                }

            }
            return false;
        }

        public static Tuple<ChannelRecordView, ChannelRecordView> GetPairableChannelViews(IEnumerable<ChannelRecordView> existingViews, ChannelRecordView newView)
        {
            ChannelRecordView AChannelView = null;
            ChannelRecordView BChannelView = null;
            // The pair is chosen by Channel.GetPairableChannels and then mapped back to views by
            // channel id. Both views stay null unless both channels are found, and each view is
            // null when no view in existingViews holds that channel.
            var existingChannels = existingViews.Select(view => view.Channel);
            var newChannel = newView.Channel;
            var pair = Channel.GetPairableChannels(existingChannels, newChannel);
            var AChannel = pair.Item1;
            var BChannel = pair.Item2;
            if (AChannel.IsNotNull() && BChannel.IsNotNull())
            {
                AChannelView = existingViews.Where(view => view.Channel.Id == AChannel.Id).FirstOrDefault();
                BChannelView = existingViews.Where(view => view.Channel.Id == BChannel.Id).FirstOrDefault();
            }
            return Tuple.Create(AChannelView, BChannelView);
        }

        public static ChannelRecordView GetAChannelView(IEnumerable<ChannelRecordView> existingViews, ChannelRecordView newView)
        {
            ChannelRecordView AChannelView = null;
            var existingChannels = existingViews.Select(view => view.Channel);
            var newChannel = newView.Channel;
            // Same mapping as GetPairableChannelViews, but for the single A channel chosen by
            // Channel.GetAChannel.
            var AChannel = Channel.GetAChannel(existingChannels, newChannel);
            if (AChannel.IsNotNull())
            {
                AChannelView = existingViews.Where(view => view.Channel.Id == AChannel.Id).FirstOrDefault();
            }

            return AChannelView;
        }  

        public static ChannelRecordView GetBChannelView (IEnumerable<ChannelRecordView> existingViews, ChannelRecordView newView)
        {
            ChannelRecordView BChannelView = null;
            var existingChannels = existingViews.Select(view => view.Channel);
            var newChannel = newView.Channel;
            // Same mapping for the single B channel chosen by Channel.GetBChannel.
            var BChannel = Channel.GetBChannel(existingChannels, newChannel);
            if (BChannel.IsNotNull())
            {
                BChannelView = existingViews.Where(view => view.Channel.Id == BChannel.Id).FirstOrDefault();
            }
            return BChannelView;
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public String ViewName
        {
            get
            {

                // Channel.Meta must be a ChannelType, or this read throws.
                return (this.Channel.Meta as ChannelType).ViewName;
            }
        }

        /// <summary>
        /// Public, mutable bounds that the NumLinSegments setter clamps requested counts to.
        /// </summary>
        public static int MaximumNumberUILinearizationSegments = 19;
        public static int MinimumNumberUILinearizationSegments = 0;

        [IgnoreDataMember]
        [SubSonicIgnore]
        public ObservableCollection<LinearizationSegment> ChannelLinearizationSegments
        {
            get
            {
                // A new collection is built from the Store on every read. Adding to or removing
                // from it does not touch stored segments.
                ObservableCollection<LinearizationSegment> segments = new ObservableCollection<LinearizationSegment>();
               
                if (Channel.IsNotNull())
                {
                    foreach (var s in Store.All<LinearizationSegment>(new LinearizationSegment()).Where(l => l.ChannelId == Channel.Id).OrderBy(x => x.XValue).ToList())
                    {
                        // Segments with XValue at or below -1e6 are left out of the list and the
                        // count. AdjustLinearizationSegments picks that record up separately when
                        // the count drops to zero.
                        if (s.XValue > -1e6F)
                        {
                            segments.Add(s);
                        }
                    }
                }

                return segments;
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public Boolean UseLinearization
        {
            get
            {
                var useLin = false;

                if (Channel.IsNotNull())
                {
                    useLin = Channel.UseLinearization;
                }

                return useLin;
            }
            set
            {
                // With a transducer assigned and CanUseLinearization false, the flag is forced off
                // whatever was requested. For example, requesting true then stores false, yet
                // segments stay untouched because the request itself was true.
                if (Channel.IsNotNull())
                {
                    // Only allow linearization to be used if the Channel uses a transducer && the channel can support
                    if (Channel.TransducerId != Guid.Empty && Channel.CanUseLinearization.Not())
                    {
                        Channel.UseLinearization = false;
                    }
                    else
                    {
                        Channel.UseLinearization = value;
                    }

                    // Segments are removed whenever false is requested. Turning linearization on
                    // adds none; NumLinSegments does that.
                    if (value.Not())
                    {
                        AdjustLinearizationSegments(0);
                        Notify("NumLinSegments");
                        Notify("ChannelLinearizationSegments");
                    }
                    

                }
            }
        }

        [IgnoreDataMember]
        public Int32 NumLinSegments
        {
            get
            {
                
                return ChannelLinearizationSegments.Count;
            }
            set
            {
                Int32 numberLinearizationSegments;

                // With a non-empty transducer on a channel that cannot use, or is not using,
                // linearization, the count is forced to 0. Otherwise it is clamped, so 25 becomes
                // 19 and -3 becomes 0.
                if (Transducer.IsNotNull() && 
                    Channel.IsNotNull() && 
                     Transducer.Id != Guid.Empty && 
                     (Channel.CanUseLinearization == false || Channel.UseLinearization == false))
                {
                    numberLinearizationSegments = 0;
                }
                else
                {
                    if (value > MaximumNumberUILinearizationSegments)
                    {
                        numberLinearizationSegments = MaximumNumberUILinearizationSegments;
                    }
                    else if (value < MinimumNumberUILinearizationSegments)
                    {
                        numberLinearizationSegments = MinimumNumberUILinearizationSegments;
                    }
                    else
                    {
                        numberLinearizationSegments = value;
                    }
                }

                AdjustLinearizationSegments(numberLinearizationSegments);
                Notify("ChannelLinearizationSegments");
                // Validation runs only when an Engine is present.
                Engine?.Validate(this.Channel);
            }
        }

        private void AdjustLinearizationSegments(Int32 numSegments)
        {
            // Does nothing without active record or a Store.
            if (UseActiveRecord && Store.IsNotNull())
            {
                var segments = ChannelLinearizationSegments;
                // For a target of zero, the stored record at or below -1e6 (or null when there is
                // none) is appended to the local list so it is counted and deleted too. For
                // example, 3 visible segments give a list of 4, and all 4 are removed.
                if (numSegments == 0)
                {
                    segments.Add(Store.All<LinearizationSegment>(new LinearizationSegment()).Where(l => l.ChannelId == this.Channel.Id && l.XValue <= -1e6F).FirstOrDefault());
                }

                // delta is the distance to the target. For example, 2 segments with a target of 5
                // adds 3, and an equal count does nothing, including no Store.Update.
                var delta = Math.Abs((segments.Count) - numSegments);
                if (segments.Count < numSegments)
                {
                    try
                    {
                        UI.Busy(true);
                        for (var i = 0; i < delta; i++)
                        {
                            if (Transducer.IsNotNull())
                            {
                                // Each new segment gets the same start values from the transducer.
                                // Without a Transducer, nothing is added.
                                AddSegment(Transducer);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and not rethrown. The finally block still updates the
                        // Store and clears the busy state.
                        ex.Log("Exception in ChannelRecordView::AdjustLinearizationSegments Add Segments Block");
                    }
                    finally 
                    { 
                        Store.Update(this);
                        UI.NotBusy();
                    }

                }
                else if (segments.Count > numSegments)
                {
                    try
                    {
                        UI.Busy(true);
                        var segmentList = segments.ToList();
                        // The list is ordered by XValue, so segments are removed from the highest
                        // XValue downward. A null entry is skipped by DeleteSegment but still
                        // counts toward delta.
                        for (var i = 0; i < delta; i++)
                        {
                            DeleteSegment(segmentList.LastOrDefault(), this.Store);
                            segmentList.Remove(segmentList.LastOrDefault());
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Exception in ChannelRecordView::AdjustLinearizationSegments Delete Segments Block");
                    }
                    finally 
                    { 
                        Store.Update(this);
                        UI.NotBusy();
                    }
                }
            }
        }

        public void DeleteSegment(LinearizationSegment segment, Interfaces.IStore store)
        {
            try
            {
                if (segment.IsNotNull())
                {
                    // The record is looked up in the store passed in, but the delete goes through
                    // this view's Store. A null segment, or an id that is not found, does nothing.
                    // Errors are logged and swallowed.
                    var x = store.All<LinearizationSegment>(new LinearizationSegment()).FirstOrDefault(y => y.Id == segment.Id);
                    if (x.IsNotNull())
                    {
                        Store.Delete<LinearizationSegment>(x);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Exception in Channel::DeleteSegment");
            }

        }

        public void AddSegment(Transducer transducer)
        {
            try
            {
                // ChannelId takes the view's Id, which ConvertFrom sets to the channel's Id, so
                // ChannelLinearizationSegments finds the new record. X starts at the transducer's
                // MaximumOK and Y at its DisplayScaleFactor. Errors are logged and swallowed.
                var newLinearizationSegment = new LinearizationSegment
                {
                    Id = Guid.NewGuid(),
                    ChannelId = Id,
                    XValue = transducer.MaximumOK,
                    YValue = transducer.DisplayScaleFactor
                };

                Store.Add<LinearizationSegment>(newLinearizationSegment);
            }
            catch (Exception ex)
            {
                ex.Log("Exception in Channel::AddSegment");
            }
        }
    }
}
