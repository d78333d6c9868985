using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// A relay with the module it sits on.
    /// </summary>
    [Composite]
    [ProtoContract]
    public class RelayRecordView : Record
    {
        Relay relay;
        [DataMember, ProtoMember(1)]
        public Relay Relay { get { return relay; } set { Set(ref relay, value); } }

        Module module;
        [DataMember, ProtoMember(2)]
        public Module Module { get { return module; } set { Set(ref module, value); } }

        public override IList<Record> GetItems()
        {
            return new List<Record> { this }.Append(this.Relay).Append(this.Module);
        }

        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<RelayRecordView>(this, typeof(Relay), All,
                view => new List<Record> { view.Relay, view.Module }, ConvertFrom);
        }

        private IEnumerable<RelayRecordView> All(IRepository repo)
        {
            // Inner join, so a relay whose ModuleId matches no module gets no view.
            return repo.All<Relay>().Join(repo.All<Module>(), r => r.ModuleId, mod => mod.Id,
                (r, mod) => new RelayRecordView { Id = r.Id, Relay = r, Module = mod }).ToList();
        }

        private static RelayRecordView ConvertFrom(IRepository repo, Record rec)
        {
            var relay = rec as Relay;
            return repo.All<Module>().Where(mod => relay.ModuleId == mod.Id).Select(mod => new RelayRecordView { Id = relay.Id, Relay = relay, Module = mod }).First();
        }
    }
}
