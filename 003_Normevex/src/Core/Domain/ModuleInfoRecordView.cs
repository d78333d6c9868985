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
    /// The information a module reports with the configured module of the same Id.
    /// </summary>
    [Composite]
    [ProtoContract]
    public class ModuleInfoRecordView : Record
    {
        ModuleInformation moduleInformation;
        [DataMember, ProtoMember(1)]
        public ModuleInformation ModuleInformation { get { return moduleInformation; } set { Set(ref moduleInformation, value); } }

        Module module;
        [DataMember, ProtoMember(2)]
        public Module Module { get { return module; } set { Set(ref module, value); } }

        public override IList<Record> GetItems()
        {
            return new List<Record> { this }.Append(this.ModuleInformation).Append(this.Module);
        }

        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<ModuleInfoRecordView>(this, typeof(ModuleInformation), All,
                view => new List<Record> { view.ModuleInformation, view.Module }, ConvertFrom);
        }

        private IEnumerable<ModuleInfoRecordView> All(IRepository repo)
        {
            // Inner join on the shared Id, so information with no configured module gets no view.
            return repo.All<ModuleInformation>().Join(repo.All<Module>(), mi => mi.Id, mod => mod.Id,
                (mi, mod) => new ModuleInfoRecordView { Id = mi.Id, ModuleInformation = mi, Module = mod }).ToList();
        }

        private static ModuleInfoRecordView ConvertFrom(IRepository repo, Record rec)
        {
            var moduleInformation = rec as ModuleInformation;
            return repo.All<Module>().Where(mod => moduleInformation.Id == mod.Id).Select(mod => new ModuleInfoRecordView { Id = moduleInformation.Id, ModuleInformation = moduleInformation, Module = mod }).First();
        }
    }
}
