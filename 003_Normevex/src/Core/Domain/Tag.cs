using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
	/// <summary>
	/// Puts a record (SourceId, e.g. a channel) into a named group: a train, a machine case or a
	/// bearing. Several records share one group by carrying tags with the same TagName.
	/// </summary>
	[DataContract]
	[ProtoContract]
	public class Tag : Record, ITagGroup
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

		TagType tagType;

		/// <summary>
		/// The kind of group: Train, MachineCase or Bearing.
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
		[ProtoMember (2)]
		public int TagTypeId
		{
			get { return (int) tagType; }
			set { TagType = (TagType) value; }
		}

		Guid sourceId = Guid.Empty;

		/// <summary>
		/// The tagged record.
		/// </summary>
		[DataMember]
		[ProtoMember(3)]
		public Guid SourceId
		{
			get { return sourceId; }
			set { Set (ref sourceId, value, "SourceId"); }
		}

		Guid tagOrderId = Guid.Empty;

		/// <summary>
		/// The TagOrder that places this tag's group; empty when the tag was found in the data
		/// rather than configured.
		/// </summary>
		[DataMember]
		[ProtoMember(4)]
		public Guid TagOrderId
		{
			get { return tagOrderId; }
			set { Set (ref tagOrderId, value, "TagOrderId"); }
		}
		#endregion

		/// <summary>
		/// The name of the pseudo group that stands for the whole rack.
		/// </summary>
		public const string TheRack = "TheRack";

		/// <summary>
		/// The TagTypeId values of the group kinds, as the int TagTypeId holds them.
		/// </summary>
		public static class KnownType
		{
			public const int Train = (int) TagType.Train;
			public const int CaseNumber = (int) TagType.MachineCase;
		}

		#region Utilities

		/// <summary>
		/// One tag per group name, sorted by name.
		/// </summary>
		public static IList<Tag> GetDistinctTags (IEnumerable<Tag> items)
		{
			if (items.IsNull ())
			{
				return null;
			}

			return items
				.Distinct (new LambdaComparer<Tag> (t => t.TagName))
				.OrderBy (t => t.TagName)
				.ToList ();
		}

		#endregion

		#region Boilerplate
		protected override IQueryableRecord GetQuery ()
		{
			return new RecordQuery<Tag> (this);
		}

		[IgnoreDataMember]
		[SubSonicIgnore]
		public override string DisplayName
		{
			get { return TagName; }
		}

		public override string ToString ()
		{
			return TagName;
		}
		#endregion
	}
}
