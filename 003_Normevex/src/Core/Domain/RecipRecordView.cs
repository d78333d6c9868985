/*
 * Builds a view record that pairs a RecipCylinder with its RecipThrow, matching the cylinder's
 * ParentId to the throw's Id, and the view takes the cylinder's Id. GetQuery sets up a
 * CustomRecordQuery with four parts: RecipCylinder as the type to insert, All to load every view,
 * a lambda that splits a view into its cylinder and throw, and ConvertFrom to rebuild a view from
 * one cylinder record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [Composite]
    [ProtoContract]
    public class RecipRecordView : Record, IViewSelectable
    {
        [DataMember]
        [ProtoMember(1)]
        public RecipThrow Throw { get { return recipThrow; } set { Set(ref recipThrow, value, "Throw"); } }
        RecipThrow recipThrow;

        [DataMember]
        [ProtoMember(2)]
        public RecipCylinder Cylinder { get { return recipCylinder; } set { Set(ref recipCylinder, value, "Cylinder"); } }
        RecipCylinder recipCylinder;

        public override string ToSearchString(string criteria)
        {
            // A cylinder whose throw is missing contributes no throw name.
            return string.Format("{0} {1}", base.ToSearchString(criteria), Throw == null ? null : Throw.Name);
        }

        public override IList<Record> GetItems()
        {
            // The view itself comes first, followed by its cylinder and then its throw.
            return new List<Record> {this}.Append(Cylinder).Append(Throw);
        }

        protected override IQueryableRecord GetQuery()
        {
            var insertCriteria = typeof (RecipCylinder);
            return new CustomRecordQuery<RecipRecordView>(this, insertCriteria, All,
                view => new List<Record> {view.Cylinder}.Append(view.Throw), ConvertFrom);
        }

        IEnumerable<RecipRecordView> All(IRepository repo)
        {
            // All cylinders are loaded first, and repo.All<RecipThrow>() is called again for each
            // one; a cylinder with no matching throw gets a null Throw from FirstOrDefault.
            return repo.All<RecipCylinder>().ToList()
                .ConvertAll(cyl =>
                {
                    return new RecipRecordView()
                    {
                        Id = cyl.Id,
                        Cylinder = cyl,
                        Throw = repo.All<RecipThrow>().FirstOrDefault(thr => cyl.ParentId == thr.Id)
                    };
                });
        }

        static RecipRecordView ConvertFrom(IRepository repo, Record rec)
        {
            // rec must be a RecipCylinder, because any other type makes the as-cast give null and
            // the following Id read throw.
            var cylRecord = rec as RecipCylinder;
            return new RecipRecordView
                       {
                        Id = cylRecord.Id,
                        Cylinder = cylRecord,
                        Throw = repo.All<RecipThrow>().FirstOrDefault(thr => cylRecord.ParentId == thr.Id)
                       };
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string ViewName { get; set; }
    }
}
