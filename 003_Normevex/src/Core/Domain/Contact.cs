/*
 * Models a discrete contact record that ties a contact type (the mask) and a group name to a
 * channel. It keeps the derived event type, the polarity choices and the channel-to-contact
 * relationships in step with them. Setting ContactMask recomputes ContactEventType through
 * MapContactMaskToEventType. The Safe* properties let callers write mask and polarity only as
 * values from the available lists, and only while an active record is in use. Before a send,
 * UpdateDiscreteContactRelationships reconciles every stored contact against the stored tags.
 * GetValidations gathers advisories for firmware support, duplicate mask/group pairs, bypass
 * groups that include the contact's own channel, and contact state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client.Helpers.FunctionalSafety;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class Contact : Record
    {
        /// <summary>
        /// The minimum firmware for contacts is 3.80, and the same pair is repeated as literals in
        /// the RequiredRevision attributes on ContactMask, so both places must change together.
        /// </summary>
        public const int ContactsMinimumMajorFirmwareRevision = 3;
        public const int ContactsMinimumMinorFirmwareRevision = 80;
        /// <summary>
        /// Constants ending in Check name the check carried by an Advisory, while the paired
        /// constants are keys passed to StringTable.Get for the advisory text.
        /// </summary>
        public const string RelatedChannelsFWVersionCheck = "RelatedChannelsFWVersionCheck";
        public const string FWRevisionDoesNotSupportContactsFeature = "FWRevisionDoesNotSupportContactsFeature";
        public const string SAMFWVersionCheck = "SAMFWVersionCheck";
        public const string SAMFWRevisionDoesNotSupportFeature = "SAMFWRevisionDoesNotSupportFeature";
        public const string DuplicateMasksGroupsNotAllowed = "DuplicateMasksGroupsNotAllowed";
        public const string SameMasksAndGroupsCheck = "SameMasksAndGroupsCheck";
        public const string ChannelContactCannotBeAssociatedWithGroup = "ChannelContactCannotBeAssociatedWithGroup";
        public const string ChannelContactAssociatedWithGroupCheck = "ChannelContactAssociatedWithGroupCheck";
        public const string IncompatibleDiscreteInputUnitCheckError = "IncompatibleDiscreteInputUnitCheckError";
        public const string IncompatibleDiscreteInputUnitCheckLogicLow_ContactText = "IncompatibleDiscreteInputUnitCheckLogicLow_ContactText";
        public const string IncompatibleDiscreteInputUnitCheckLogicHigh_ContactText = "IncompatibleDiscreteInputUnitCheckLogicHigh_ContactText";

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Contact>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public string ContactGroupName
        {
            get { return contactGroupName; }
            set { Set(ref contactGroupName, value); }
        }

        private string contactGroupName = String.Empty;

        [DataMember]
        [ProtoMember(2)]
        [RequiredRevision("ParentModule", 3, 80, (int) DiscreteContactType.ContactBypass)]
        [RequiredRevision("ParentModule", 3, 80, (int) DiscreteContactType.ContactInhibit)]
        [RequiredRevision("ParentModule", 3, 80, (int) DiscreteContactType.ContactTripMultiply)]
        public int ContactMask
        {
            get { return contactMask; }
            set
            {
                // The value is stored first, so that the SafeContactMask notification and the
                // event type mapping both read the new mask.
                Set(ref contactMask, value);
                Notify("SafeContactMask");
                // ContactEventType is recomputed on every assignment, so any event type set before
                // the mask is overwritten once the mask is assigned.
                MapContactMaskToEventType();
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public DiscreteContactType SafeContactMask
        {
            get { return (DiscreteContactType) ContactMask; }
            set
            {
                // Writes are dropped silently unless the record is in active-record mode and the
                // value's integer matches an Item2 in AvailableContactMasks; an accepted value
                // goes through ContactMask, so the event type is remapped as well.
                if (UseActiveRecord && AvailableContactMasks.Any(tuple => tuple.Item2 == (int) value))
                    ContactMask = (int) value;
            }
        }

        private int contactMask;

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Tuple<string, int>> AvailableContactMasks
        {
            // The list comes from Resolve with a factory over Enumeration.BuildResult for
            // DiscreteContactType; the setter passes a replacement list to Cache, and
            // SafeContactMask compares against each tuple's Item2.
            get { return Resolve(() => Enumeration.BuildResult(typeof(DiscreteContactType))); }
            set { Cache(value); }
        }

        [DataMember]
        [ProtoMember(3)]
        public Guid MeasurementId
        {
            get { return measurementId; }
            set { Set(ref measurementId, value); }
        }

        private Guid measurementId = Guid.Empty;

        [DataMember]
        [ProtoMember(4)]
        public Guid ChannelId
        {
            get { return channelId; }
            set { Set(ref channelId, value); }
        }

        private Guid channelId = Guid.Empty;

        [DataMember]
        [ProtoMember(5)]
        public Guid ContactId
        {
            // ContactId mirrors the record Id and the setter discards its value, so reading member
            // 5 back from serialized data leaves Id unchanged.
            get { return Id; }
            set { }
        }

        [DataMember]
        [ProtoMember(6)]
        public int ContactEventType
        {
            get { return contactEventType; }
            set { Set(ref contactEventType, value); }
        }

        private int contactEventType;

        [DataMember]
        [ProtoMember(7)]
        public bool ActiveOnLogicHigh
        {
            get { return activeOnLogicHigh; }
            set { Set(ref activeOnLogicHigh, value); }
        }

        private bool activeOnLogicHigh;

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public DiscreteContactPolarity SafeContactPolarity
        {
            get
            {
                // Polarity is derived only from ActiveOnLogicHigh (true gives ActiveOpenLogicHigh,
                // false gives ActiveClosedLogicLow), and no separate polarity field is stored.
                var contactPolarity = DiscreteContactPolarity.ActiveClosedLogicLow;

                if (ActiveOnLogicHigh)
                {
                    contactPolarity = DiscreteContactPolarity.ActiveOpenLogicHigh;
                }

                return contactPolarity;
            }
            set
            {
                // The guard is the same as in SafeContactMask; any accepted value other than
                // ActiveOpenLogicHigh clears ActiveOnLogicHigh.
                if (UseActiveRecord && AvailableContactPolarities.Any(tuple => tuple.Item2 == (int) value))
                {
                    if (value == DiscreteContactPolarity.ActiveOpenLogicHigh)
                        ActiveOnLogicHigh = true;
                    else
                        ActiveOnLogicHigh = false;
                }
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Tuple<string, int>> AvailableContactPolarities
        {
            get { return Resolve(() => Enumeration.BuildResult(typeof(DiscreteContactPolarity))); }
            set { Cache(value); }
        }

        /// <summary>
        /// Marked as the static Send callback, so relationships are reconciled before sending; the
        /// reconcile covers all stored contacts, not just this one.
        /// </summary>
        [Callback("Send", IsStatic = true)]
        public void BeforeSend()
        {
            UpdateDiscreteContactRelationships();
        }

        private void MapContactMaskToEventType()
        {
            // For example, ContactBypass gives BypassEvent and ContactInhibit gives ScreenEvent;
            // any mask value not listed here, such as a custom contact type, falls to
            // WarningEvent.
            switch (ContactMask)
            {
                case (int) DiscreteContactType.ContactBypass:
                    ContactEventType = (int) EventArchiveClient.EventType.BypassEvent;
                    break;

                case (int) DiscreteContactType.ContactTripMultiply:
                    ContactEventType = (int) EventArchiveClient.EventType.ContactEvent;
                    break;

                case (int) DiscreteContactType.ContactInhibit:
                    ContactEventType = (int) EventArchiveClient.EventType.ScreenEvent;
                    break;

                case (int) DiscreteContactType.ContactNone:
                    ContactEventType = (int) EventArchiveClient.EventType.NONE;
                    break;

                default:
                    ContactEventType = (int) EventArchiveClient.EventType.WarningEvent;  //custom contact event
                    break;
            }
        }

        /// <summary>
        /// Loops through the contacts and their group tags and checks to see if it needs
        /// to remove or add channel-to-contact relationships. Removes relationships of contacts that are set to NONE
        /// or have no ContactGroupName, relationships whose tag no longer exists and relationships without a related contact.
        /// </summary>
        public void UpdateDiscreteContactRelationships()
        {
            // Changes are collected in two lists and applied with one DeleteMany and one AddMany
            // at the end, so the store is not written while the loops below are still reading from
            // it.
            var contactRelsToAdd = new List<Record>();
            var contactRelsToRemove = new List<Record>();
            //get all tags
            var allTags = Store.All(new Tag());
            //find existing contact relationships
            var allContactRels = Store.All(new Relationship()).Where(r => r.TypeId == RelationshipType.ChannelToContactTypeId);
            var allContacts = Store.All(new Contact());
            // Only contacts with a non-zero mask and a non-empty group name have relationships
            // added or checked against their tags.
            var contactsToUpdate = allContacts.Where(ct => ct.ContactMask != 0 && ct.ContactGroupName != String.Empty);
            //Verify the associated contact exists for each relationship
            foreach (var contact_rel in allContactRels)
            {
                // A relationship whose ChildId matches no stored contact is an orphan and is
                // queued for deletion; despite its name, the variable tag holds a contact here.
                var tag = allContacts.FirstOrDefault(ct => contact_rel.ChildId == ct.Id);
                if (tag.IsNull())
                {
                    contactRelsToRemove.Add(contact_rel);
                }
            }

            foreach (var contact in contactsToUpdate)
            {
                // Tags with an empty SourceId are ignored, so they neither create relationships
                // nor keep existing ones. For example, group Pump with tags from channels A and B,
                // and existing relationships to A and C, gets a new relationship for B and loses
                // the one for C.
                var tagsOfContact = allTags.Where(t => t.TagName == contact.ContactGroupName &&
                                                       t.SourceId != Guid.Empty);
                var contactRelsOfContact = allContactRels.Where(r => r.ChildId == contact.Id);

                foreach (var tag in tagsOfContact)
                {
                    //find the relationship to the tag
                    if (contactRelsOfContact.FirstOrDefault(r => r.ParentId == tag.SourceId).IsNull())
                    {
                        //that relationship doesn't exist, add it
                        var contactRel = new Relationship
                        {
                            Id = Guid.NewGuid(),
                            ParentId = tag.SourceId,
                            ChildId = contact.Id,
                            RelationshipType = RelationshipTypes.Association,
                            TypeId = RelationshipType.ChannelToContactTypeId
                        };
                        contactRelsToAdd.Add(contactRel);
                    }
                }
                foreach (var rel in contactRelsOfContact)
                {
                    // An existing relationship stays only while some tag of the contact's group
                    // still points to its parent channel.
                    if ((tagsOfContact.FirstOrDefault(t => t.SourceId == rel.ParentId)).IsNull())
                    {
                        contactRelsToRemove.Add(rel);
                    }
                }
            }
            var contactsWithoutGroup = allContacts.Where(ct => ct.ContactMask == (int) DiscreteContactType.ContactNone || ct.ContactGroupName == String.Empty);
            foreach (var nfc in contactsWithoutGroup)
            {
                var rels = allContactRels.Where(r => r.ChildId == nfc.Id);
                foreach (var rel in rels)
                {
                    contactRelsToRemove.Add(rel);
                }
            }
            // Deletes run before adds, and each call is skipped when its list is empty.
            if (contactRelsToRemove.Count > 0)
                Store.DeleteMany(contactRelsToRemove);
            if (contactRelsToAdd.Count > 0)
                Store.AddMany(contactRelsToAdd);
        }

        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            var result = new List<Func<IStore, Advisory>>();
            // The contact-state check is built around this contact and enters the list as its
            // CheckContactState method.
            var discreteContactStateValidationFS = new DiscreteContactStateValidationFS(this);

            // Each entry is a delegate that receives the store when it runs, so the checks read
            // the store's contents at validation time rather than when this list is built.
            result.Append(new List<Func<IStore, Advisory>>
            {
                CheckRelatedChannelsFWVersion,
                CheckSAMFWVersion,
                CheckSameMasksAndGroups,
                CheckBypassContactDoesNotContainChannel,
                discreteContactStateValidationFS.CheckContactState
            });

            // The duplicate check of every other stored contact is appended as well, so a clashing
            // mask/group pair is evaluated from both contacts' side.
            foreach (var contact in Store.All(new Contact()).Where(ct => ct.Id != Id))
            {
                result.Append(contact.CheckSameMasksAndGroups);
            }

            return result;
        }

        private Advisory CheckBypassContactDoesNotContainChannel(IStore store)
        {
            // The message stays empty unless the rule is broken, and an Advisory keyed to
            // ContactGroupName is returned either way; the other checks follow the same pattern.
            var message = string.Empty;

            // A bypass contact may not share its group with its own channel. The advisory is
            // raised when a tag of the group points to ChannelId.
            if (this.ContactMask == (int) DiscreteContactType.ContactBypass && store.All(new Tag()).Where(t =>
                        t.TagName == this.ContactGroupName && t.SourceId == this.ChannelId).Any())
            {
                message = StringTable.Get(ChannelContactCannotBeAssociatedWithGroup);
            }

            return new Advisory(this.Id, nameof(ContactGroupName), message, ChannelContactAssociatedWithGroupCheck, typeof(Contact));
        }
        
        /// <summary>
        /// Checks that all the input FW Versions are supporting the Contacts.
        /// Checks the related to the contact channels input FW Versions.
        /// </summary>
        /// <param name="store">The store.</param>
        /// <returns></returns>
        private Advisory CheckRelatedChannelsFWVersion(IStore store)
        {
            var message = String.Empty;

            if (this.ContactMask != (int) DiscreteContactType.ContactNone)
            {
                // Module firmware data comes from the in-memory store, while tags and channels
                // come from the store passed in; a module is matched when its Number equals the
                // SlotNumber of the channel's parent.
                var inMemStore = All.AllStores[Stores.InMemory];
                var allModuleInfos = inMemStore.All(new ModuleInformation());
                var relatedToModuleGuids = store.All(new Tag()).Where(t => t.TagName == this.ContactGroupName && t.SourceId != Guid.Empty);

                foreach (var tag in relatedToModuleGuids)
                {
                    var source_channel = store.Single<Channel>(tag.SourceId);

                    // Channels that cannot be found, channels without a parent, and modules
                    // without firmware information are skipped rather than reported.
                    if (source_channel.IsNotNull() && source_channel.Parent.IsNotNull())
                    {
                        var moduleInfo = allModuleInfos.FirstOrDefault(mi => mi.Number == source_channel.Parent.SlotNumber);

                        if (moduleInfo.IsNotNull() && !CheckFirmwareRevision(moduleInfo))
                        {
                            message = StringTable.Get(FWRevisionDoesNotSupportContactsFeature);
                            // The first module below the minimum sets the message and ends the
                            // loop, so one advisory covers the whole group.
                            break;
                        }
                    }
                }
            }

            return new Advisory(this.Id, nameof(ContactGroupName), message, RelatedChannelsFWVersionCheck, typeof(Contact));
        }

        
        /// <summary>
        /// Checks the SAM firmware version.
        /// </summary>
        /// <param name="store">The store.</param>
        /// <returns></returns>
        private Advisory CheckSAMFWVersion(IStore store)
        {
            var message = String.Empty;

            if (this.ContactMask != (int) DiscreteContactType.ContactNone)
            {
                var inMemStore = All.AllStores[Stores.InMemory];
                // Only a module of type SAM_TYPE_ID in the primary SAM slot is checked; if no such
                // module is listed, no advisory text is produced.
                var samInfo = inMemStore.All(new ModuleInformation()).FirstOrDefault(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && mi.NumberUI == ConfigurationRetrieve.PrimarySAMSlotUI);

                if (samInfo.IsNotNull() && !CheckFirmwareRevision(samInfo))
                {
                    message = StringTable.Get(SAMFWRevisionDoesNotSupportFeature);
                }
            }

            return new Advisory(this.Id, nameof(ContactGroupName), message, SAMFWVersionCheck, typeof(Contact));
        }

        /// <summary>
        /// Checks the firmware revision.
        /// </summary>
        /// <param name="module_info">The module information.</param>
        /// <returns>True if FW supports.</returns>
        private bool CheckFirmwareRevision(ModuleInformation module_info)
        {
            var supported = true;

            // TMM modules count as supporting contacts at any revision. For other modules, major
            // and minor are compared as a pair against 3.80: 3.79 and 2.99 fail, while 3.80 and
            // 4.00 pass.
            if (!ConfigurationRetrieve.IsModuleOfTypeTMM(module_info.TypeId))
            {
                if (module_info.FirmwareMajorRevision < ContactsMinimumMajorFirmwareRevision ||
                    (module_info.FirmwareMajorRevision == ContactsMinimumMajorFirmwareRevision &&
                    module_info.FirmwareMinorRevision < ContactsMinimumMinorFirmwareRevision))
                {
                    supported = false;
                }
            }

            return supported;
        }


        /// <summary>
        /// Checks for same masks and groups of the passed Contact and all other Contacts.
        /// </summary>
        /// <param name="store">The Store.</param>
        private Advisory CheckSameMasksAndGroups(IStore store)
        {
            var message = String.Empty;

            if (ContactMask != (int) DiscreteContactType.ContactNone)
            {
                // The check is skipped when the group name equals the localized NoneWord text,
                // unless that name is null or empty.
                if (ContactGroupName != StringTable.Get("NoneWord") || ContactGroupName.IsNullOrEmpty())
                {
                    foreach (var contact in store.All(new Contact()).Where(ct => ct.Id != Id))
                    {
                        // Any other contact with the same mask and exactly the same group name
                        // (compared case-sensitively) sets the message; the loop keeps going, but
                        // the text does not change.
                        if (contact.ContactMask == ContactMask && contact.ContactGroupName == ContactGroupName)
                        {
                            message = StringTable.Get(DuplicateMasksGroupsNotAllowed);
                        }
                    }
                }
            }

            return new Advisory(Id, nameof(ContactGroupName), message, SameMasksAndGroupsCheck, typeof(Contact));
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Module ParentModule
        {
            get
            {
                Module module = null;  // Initialize the module variable to null, default if no channel found

                // Outside active-record mode no store lookup is made and null is returned;
                // otherwise the module is the parent of the channel found by ChannelId.
                if (UseActiveRecord)
                {
                    var channel = Store.Single<Channel>(ChannelId);
                    if (channel.IsNotNull())
                    {
                        module = channel.Parent;
                    }
                }

                return module;
            }
        }
    }
}
