/*
 * Removes shared group-line associations that no block refers to, and keeps an association's line
 * number in step with the store and with the shared input and output blocks that point at it. The
 * cleanup scans every association in the store and deletes those that no SharedOrInput or
 * SharedOrOutput references, and BeforeSend runs that cleanup on the record's own Store. Setting
 * LineNumber on an active record saves the record and then asks each linked shared block to update
 * its group lines. The three block lists are rebuilt from the store on every read and are never
 * serialized.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using SubSonic.SqlGeneration.Schema;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    [ProtoContract]
    public class GroupLineNameAssociation : Record
    {
        private string name;

        /// <summary>
        /// Starts at -1, matching the DefaultValue attribute on LineNumber, so a record that was
        /// never given a line reads as unassigned.
        /// </summary>
        private int lineNumber = -1;

        public override string ToString()
        {
            return "GroupLineNameAssociation";
        }

        public void BeforeSend()
        {
            // The cleanup covers the whole store, not only this association, so any unreferenced
            // association is deleted here.
            DeleteUnusedSharedGroupLineCollections(Store);
        }
        /// <summary>
        /// Utility method to clean up invalid data in the database
        /// </summary>
        /// <param name="store">Message Store</param>
        public static void DeleteUnusedSharedGroupLineCollections(IStore store)
        {
            // Collects the unreferenced associations first and deletes them in one batch after the
            // scan.
            List<Record> records = new List<Record>();
            // ToList takes a snapshot of the associations before any of them are deleted.
            foreach (GroupLineNameAssociation sharedGroupLineNameAssociation in store.All<GroupLineNameAssociation>(new GroupLineNameAssociation()).ToList())
            {
                List<SharedOrInput> sharedInputs = store.All<SharedOrInput>(new SharedOrInput()).Where(s => s.GroupLineNameAssociationId == sharedGroupLineNameAssociation.Id).ToList();
                List<SharedOrOutput> sharedOutputs = store.All<SharedOrOutput>(new SharedOrOutput()).Where(s => s.GroupLineNameAssociationId == sharedGroupLineNameAssociation.Id).ToList();
                // An association is kept if it has even one input or one output block; only one
                // with neither is queued for deletion.
                if (sharedInputs.IsEmptyList() && sharedOutputs.IsEmptyList())
                {
                    records.Add(sharedGroupLineNameAssociation);
                }
            }

            // An empty batch is never passed to DeleteMany.
            if (records.Count > 0)
            {
                store.DeleteMany(records);
            }
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<GroupLineNameAssociation>(this);
        }

        /// <summary>
        /// The setter branches on UseActiveRecord: when it is false the value is only held in
        /// memory, and when it is true the store is updated and the linked blocks are refreshed.
        /// </summary>
        [DataMember]
        [DefaultValue(-1)]
        [ProtoMember(1)]
        public int LineNumber
        {
            get
            {
                return this.lineNumber;
            }

            set
            {
                // We don't always want to set/save the record here. (For example, when the primary store is populated on the Global Settings Manager.)
                if (!this.UseActiveRecord && value >= 0)
                {
                    // Outside active-record mode a negative value is ignored and the field keeps
                    // its previous value.
                    this.lineNumber = value;
                }

                // In active-record mode with no Store, the incoming value is not stored at all.
                if (this.UseActiveRecord && this.Store.IsNotNull())
                {
                    // This should not happen any more, but if it does, set the lineNumber to the next available number.
                    if (value < 0)
                    {
                        // A negative value is replaced by the number InputBlock.NextGroupLine
                        // computes from every GroupLine in the store, and that number is saved.
                        InputBlock iBlock = new InputBlock();
                        var groups = this.Store.All<GroupLine>(new GroupLine()).ToList();
                        this.lineNumber = iBlock.NextGroupLine(groups, System.Guid.Empty, -1, this.Store);
                        this.Store.Update<GroupLineNameAssociation>(this);
                    }
                    else
                    {
                        this.Set(ref this.lineNumber, value, "LineNumber");
                        this.Store.Update<GroupLineNameAssociation>(this);
                    }

                    // This runs only after the new number has been saved, so each shared input and
                    // output block reads the updated association in UpdateGroupLines.
                    foreach (SharedOrInput input in this.SharedOrInputBlocks)
                    {
                        input.UpdateGroupLines(this.Store, this);
                    }

                    foreach (SharedOrOutput output in this.SharedOrOutputBlocks)
                    {
                        output.UpdateGroupLines(this.Store, this);
                    }
                }
            }
        }

        /// <summary>
        /// This only exists for purposes of data migration.  This should NOT ordinarily be used.  The service protects itself
        /// from inappropriate changes to this value, but the migration process needs access to it in order to successfully
        /// migrate data.
        /// </summary>
        /// <param name="LN">the value to set</param>
        public void SimpleSetLineNumber(int LN)
        {
            // Unlike the LineNumber setter, this skips the range check, the store update and the
            // refresh of the shared blocks.
            this.Set(ref this.lineNumber, LN, "SimpleSetLineNumber");
        }

        [DataMember]
        [ProtoMember(2)]
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                // Plain assignment that does not go through Set and does not save to the store,
                // unlike LineNumber.
                this.name = value;
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public List<SharedOrOutput> SharedOrOutputBlocks
        {
            get
            {
                // A new query runs on every read, so the returned list is a fresh copy, and it is
                // empty when the record has no Store.
                var results = new List<SharedOrOutput>();
                if (this.Store.IsNotNull())
                {
                    results = this.Store.All<SharedOrOutput>(new SharedOrOutput()).Where(s => s.GroupLineNameAssociationId == this.Id).ToList();
                }

                return results;
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public List<SharedOrInput> SharedOrInputBlocks
        {
            get
            {
                var results = new List<SharedOrInput>();
                if (this.Store.IsNotNull())
                {
                    results = this.Store.All<SharedOrInput>(new SharedOrInput()).Where(s => s.GroupLineNameAssociationId == this.Id).ToList();
                }

                return results;
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public List<GroupLine> GroupLines
        {
            get
            {
                var results = new List<GroupLine>();
                if (this.Store.IsNotNull())
                {
                    // Selects the GroupLine rows whose GroupLineNameAssociationId equals this
                    // record's Id.
                    results = this.Store.All<GroupLine>(new GroupLine()).Where(s => s.GroupLineNameAssociationId == this.Id).ToList();
                }

                return results;
            }
        }
    }
}
