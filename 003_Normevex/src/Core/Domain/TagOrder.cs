using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using SubSonic.Repository;
using System.Linq.Expressions;


namespace Normevex.Core.Domain
{
	/// <summary>
	/// Given to every tag that appears in a train/case file.
	/// The Order property indicates where it should appear in an ordered list.
	/// </summary>
	[ProtoContract]
	public class TagOrder : Record, INavigable, IChild3 , ITagGroup
	{
		#region Properties		
		string tagName = string.Empty;

		[DataMember]
		[ProtoMember(1)]
		public string TagName
		{
			get { return tagName; }
			set { Set (ref tagName, value, "TagName"); }
		}

		int order;

		/// <summary>
		/// The position in which the tag appears.  We attempt to keep these consecutive.
		/// </summary>
		[DataMember]
		[ProtoMember(2)]
		public int Order
		{
			get { return order; }
			set { Set (ref order, value, "Order"); }
		}

		TagType tagType;

		/// <summary>
		/// The kind of tag: Case, Train, Trigger etc.
		/// </summary>
		[DataMember]
		[SubSonicIgnore]
		[ProtoIgnore]
		public TagType TagType
		{
			get { return tagType; }
			set { Set (ref tagType, value, "TagType"); }
		}

		[IgnoreDataMember]
		[ProtoMember (3)]
		public int TagTypeId
		{
			get { return (int) tagType; }
			set { TagType = (TagType) value; }
		}

		Guid trainId = Guid.Empty;

		/// <summary>
		/// Each Train (row in a Train File) can contain multiple Tags, as such, it is necessary to track which tags are 
		/// associated with which Train.
		/// </summary>
		[DataMember]
		[ProtoMember(4)]
		public Guid TrainId
		{
			get { return trainId; }
			set { trainId = value; }
		}

		string uid = string.Empty;

		[DataMember]
		[ProtoMember(5)]
		public string UID
		{
			get { return uid; }
			set { uid = value; }
		}
		#endregion

		#region Populated By Custom Query
		#endregion

		#region Child Relationships
		#endregion

		#region Process
		#endregion

		#region Parent Relationships

		Tag train;

		[DataMember]
		public Tag Train
		{
			get { return train; }
			set { Set (ref train, value, "Train"); }
		}

		#endregion

		#region Utilities

		/// <summary>
		/// With trainCase (A, B) this gives "A:B", and a null item leaves its side empty, such as
		/// "A:". The result is the text TrainCase splits apart.
		/// </summary>
		public static string CreateUID (Tuple<Tag, Tag> trainCase)
		{
			return trainCase.Item1?.ToString () + ":" + trainCase.Item2?.ToString ();
		}

		/// <summary>
		/// Splitting on ':' takes the first and last pieces, so a colon inside a name loses the
		/// middle. A UID with no colon returns that UID twice.
		/// </summary>
		public static Tuple<string, string> TrainCase (TagOrder order)
		{
			var split = order.UID.Split (':');
			return Tuple.Create (split.First (), split.Last ());
		}


		#endregion


		#region Boilerplate
		protected override IQueryableRecord GetQuery ()
		{
			return new CustomRecordQuery<TagOrder> (this, All, r => new List<Record>{r});
		}

		public override string ToSearchString (string criteria)
		{
			var s = string.Empty;
			// Any exception while building the text is swallowed, and whatever was collected up to
			// that point is still used.
			try
			{
				if (Train.IsNotNull ())
				{
					s += Train.DisplayName + " ";
					s += Train.TagName + " ";
				}
				s += TagName + " ";
				s += Order.ToString () + " ";
			}
			catch (Exception)
			{
			}
			return base.ToSearchString (criteria) + " " + s;
		}

		/// <summary>
		/// The query source loads all tags and orders, then fills in Train before anything is
		/// returned. Machine case orders get it through TrainId, and those without one get it from
		/// the legacy lookup.
		/// </summary>
		IEnumerable<TagOrder> All(IRepository repo)
		{
			var allTags = repo.All<Tag> ().ToList ();
			var tagOrders = new List<TagOrder> (repo.All<TagOrder> ());

			UpdateTrain (allTags, tagOrders);
			UpdateTrain_LegacyTagOrders(tagOrders, allTags);

			return tagOrders;
		}

		/// <summary>
		/// Only MachineCase orders with a TrainId set are touched. An unknown TrainId sets Train to
		/// null.
		/// </summary>
		public void UpdateTrain (List<Tag> allTags, List<TagOrder> tagOrders)
		{
			tagOrders.Each (order =>
			{
				if (order.TagType == TagType.MachineCase && order.TrainId != Guid.Empty)
					order.Train = allTags.FirstOrDefault (tag => tag.Id == order.TrainId);

			});
		}

		public void UpdateTrain_LegacyTagOrders(List<TagOrder> tagOrders, List<Tag> allTags)
		{
			var cases = TagOrderService.GetDistinctTagsByType (allTags);

			foreach (var tagOrder in tagOrders)
			{
				// Legacy orders have no TrainId, so the train is found through the case tag with
				// the same TagName.
				if (tagOrder.TagType == TagType.MachineCase && tagOrder.TrainId == Guid.Empty)
				{
					var _case = cases.FirstOrDefault (t => t.TagType == TagType.MachineCase && t.TagName == tagOrder.TagName);
					if (_case.IsNotNull ())
					{
						// Train stays null when no tag or more than one tag with TagTypeId 0 shares
						// the case's SourceId.
						var matches = allTags.Where (t => t.TagTypeId == 0 && t.SourceId == _case.SourceId).Take (2).ToList ();
						tagOrder.Train = matches.Count == 1 ? matches[0] : null;
					}
				}
			} 
		}

		public override string ToString ()
		{
			return TagName + "(" + Order.ToString () + ")";
		}

		[IgnoreDataMember]
		[SubSonicIgnore]
		public object RelativeId
		{
			// Uses TagName, so two orders with the same name give the same RelativeId.
			get { return TagName; }
		}

		public Record GetParent ()
		{
			return null;
		}

		[Callback ("Send", IsStatic = true)]
		[UsedImplicitly]
		public void UpdateGroupRelationships ()
		{
			// The predicate accepts every group, so every TagOrder in the edit store gets its
			// relationships rebuilt on Send.
			new TagGroupBuilder<TagOrder> (Normevex.Core.Client.Helpers.All.AllStores [Stores.Edit], t => true, RelationshipType.ChannelToTagOrder)
				.UpdateRelationships ();
		}

		#endregion
	}
}
