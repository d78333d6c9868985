using System;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// A relay on a module; Number is stored zero-based.
    /// </summary>
    [DataContract]
    [ProtoContract]
    [Aggregate]
    public class Relay : Record, INamed
    {
        private Guid moduleId = Guid.Empty;
        private int number;
        private string name = string.Empty;
        private bool isActive;
        private EnergizedState energizedState;
        private int sortOrder;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Relay>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid ModuleId
        {
            get { return moduleId; }
            set { Set(ref moduleId, value, "ModuleId"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public int Number
        {
            get { return number; }
            set { Set(ref number, value, "Number"); }
        }

        /// <summary>
        /// Display form of Number, one-based.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public int NumberUI
        {
            get { return this.Number + 1; }
            set { this.Number = value - 1; }
        }

        [DataMember]
        [ProtoMember(3)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }

        [DataMember]
        [ProtoMember(4)]
        public bool IsActive
        {
            get { return isActive; }
            set { Set(ref isActive, value, "IsActive"); }
        }

        [DataMember]
        [ProtoMember(5)]
        public EnergizedState EnergizedState
        {
            get { return energizedState; }
            set { Set(ref energizedState, value, "EnergizedState"); }
        }

        [DataMember]
        [ProtoMember(6)]
        public int SortOrder
        {
            get { return sortOrder; }
            set { Set(ref sortOrder, value, "SortOrder"); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "ModuleId")]
        public Module Parent
        {
            get { return this.ResolveFromAttribute<Module>(() => this.Parent, "Parent"); }
            set { }
        }

        /// <summary>
        /// The parent of a relay is its module.
        /// </summary>
        public Record GetParent()
        {
            return this.Parent;
        }
    }
}
