/*
 * Presents each Module that was created from a template as a record. The record wraps the module,
 * takes the template's Id as its own Id, and copies the template's group description. The query is
 * built from Module records: All loads every templated module through the repository, and
 * ConvertFrom turns each into a wrapper by looking up its Template. Modules with an empty
 * TemplateId are skipped.
 */
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Setpoint.Core.Domain
{
    [Composite]
    [ProtoContract]
    public partial class ModuleTemplateRecord : Record, INamed
    {
        private Module module;

        private bool isUserTemplate;

        #region Public Properties

        [DataMember]
        [ProtoMember(1)]
        public Module Module
        {
            get { return module; }
            set { Set(ref module,value); }
        }

        #region INamed

        /// <summary>
        /// Name is part of the data contract but is not written to the protobuf stream.
        /// </summary>
        [DataMember]
        [ProtoIgnore]
        public string Name { get; set; }

        #endregion

        #region Display Values

        [DataMember]
        [ProtoMember(2)]
        public string GroupDescription { get; set; }

        [DataMember]
        [ProtoMember(3)]
        public bool IsUserTemplate
        {
            get { return isUserTemplate; }
            set { Set(ref isUserTemplate, value); }
        }
        #endregion

        #endregion

        public override IList<Record> GetItems()
        {
            // Appends this record to the query's items, so the result includes it along with
            // whatever the query returns.
            return Query.Items.ToList().Append(this);
        }

        protected override IQueryableRecord GetQuery()
        {
            // The query is based on the Module type, loads rows with All, maps a wrapper back to
            // its Module, and converts stored records with ConvertFrom.
            return new CustomRecordQuery<ModuleTemplateRecord>(this, typeof(Module), All, (view) => new List<Record>() { view.Module }, ConvertFrom);
        }

        static IEnumerable<ModuleTemplateRecord> All(IRepository repo)
        {
            // Only modules made from a template have one to show.
            return repo.All<Module>().Where(m => m.TemplateId != Guid.Empty).ToList().ConvertAll(m => ConvertFrom(repo, m));
        }

        static ModuleTemplateRecord ConvertFrom(IRepository repo, Record rec)
        {
            Module module = rec as Module;
            Template template = repo.Single<Template>(module.TemplateId);
            // The wrapper's Id is the template's Id, so modules made from the same template
            // produce wrappers with equal Ids.
            return new ModuleTemplateRecord() { Module = module, Id = ((rec as Module).TemplateId), GroupDescription = template.GroupDescription };
        }

        #region Not persisted

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string DisplayGroupName
        {
            // When translation yields exactly that marker text, the untranslated GroupDescription
            // is shown instead.
            get { string groupName = GroupDescription.TranslateGeneratedString(true); return groupName == "! No Entry, go back to start!" ? GroupDescription : groupName; }
        }
        #endregion

    }
}
