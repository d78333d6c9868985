/*
 * Wraps one ReferenceData record as a view record. The query from GetQuery lists every
 * ReferenceData wrapped in a view with the same Id, and wraps single records the same way.
 * Invalidate passes invalidation on to the wrapped data and tells bindings that indexed values
 * changed.
 */
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Meta = Normevex.Core.Model.Meta;
using ProtoBuf;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;



namespace Normevex.Core.Domain.CMS
{
	[Serializable]
	[Meta.Composite]
	public class ReferenceDataRecordView : Record
	{
		private ReferenceData refData;
	    /// <summary>
	    /// Speed is held only in memory: the SubSonic and protobuf attributes below exclude it from
	    /// those stores.
	    /// </summary>
	    private float speed;

	    [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public ReferenceData RefData
	    {
		    get => refData; 
		    set => Set(ref refData, value);
	    }

	    public override IList<Record> GetItems() => 
            new List<Record> { RefData };

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public float Speed
	    {
		    get => speed;
		    set => base.Set(ref speed, value);
	    }

	    public override IList<Record> GetBranch(IRepository repository)
	    {
	        // Delegates to the wrapped record, so RefData must be set first.
	        return this.RefData.GetBranch(repository);
		}

		protected override IQueryableRecord GetQuery() => new CustomRecordQuery<ReferenceDataRecordView>(this, typeof(ReferenceData), All, view => new List<Record> { this.RefData }, (repo, r) => new ReferenceDataRecordView { Id = r.Id, RefData = r as ReferenceData });

		private IEnumerable<ReferenceDataRecordView> All(IRepository repo)
		{
			IList<ReferenceDataRecordView> references = new List<ReferenceDataRecordView>();
		    // Each view takes the Id of the ReferenceData it wraps.
		    foreach (var rd in repo.All<ReferenceData>().Select(r => r).ToList())
		    {
		        references.Add(new ReferenceDataRecordView { Id = rd.Id, RefData = rd });
		    }
            return references;
		}

		public void Invalidate()
		{
			if (RefData.IsNotNull()) RefData.Invalidate();
			// "Item[]" is the property name used to signal that indexer values changed, so bound
			// indexers refresh.
			Notify("Item[]");
		}

	}
}
