using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Input;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
	/// <summary>
	/// A logic block inside a Module. Its inputs and outputs span several block types and are put
	/// together from cached relationships.
	/// </summary>
	[ProtoContract]
	[Aggregate]
	public class OperatorBlock : Record, ILocatable, IChild2, IOrderedNode, Identity, INavigable, IChild3
	{
		#region Properties
		/// <summary>
		/// Operator is held here but serialized through OperatorId, because protobuf ignores the
		/// enum property.
		/// </summary>
		BlockOperator _operator;

		/// <summary>
		/// The specific <BlockOperator /> value for this block.  While it is possible to determine a name, this makes
		/// that more intuitive.
		/// </summary>
		[DataMember]
		[SubSonicIgnore]
		[ProtoIgnore]
		public BlockOperator Operator
		{
			get { return _operator; }
			set { Set (ref _operator, value, "Operator"); }
		}

		[IgnoreDataMember]
		[ProtoMember (1)]
		public int OperatorId
		{
			// The cast does not check the value, so an unknown integer still becomes a
			// BlockOperator.
			get { return (int) _operator; }
			set { Operator = (BlockOperator) value; }
		}

		Guid moduleId = Guid.Empty;

		/// <summary>
		/// Each <c>OperatorBlock</c> must belong (and be saved) within a <c>Module</c> in order to have any meaning.
		/// </summary>
		[DataMember]
		[ProtoMember(2)]
		public Guid ModuleId
		{
			get { return moduleId; }
			set { moduleId = value; }
		}

		double x;

		/// <summary>
		/// At least for purposes of the designer, UI canvases in the server and the client can have different
		/// X and Y coordinates.  Primarily because the server loads much slower than the client, and does not
		/// update the view very often, which means it often thinks that it has more room than the client.
		/// </summary>
		[ProtoMember(3)]
		public double X
		{
			// X and Y are serialized by protobuf but not marked DataMember, unlike SortOrder.
			get { return x; }
			set { Set (ref x, value, "X"); }
		}

		double y;

		/// <summary>
		/// At least for purposes of the designer, UI canvases in the server and the client can have different
		/// X and Y coordinates.  Primarily because the server loads much slower than the client, and does not
		/// update the view very often, which means it often thinks that it has more room than the client.
		/// </summary>
		[ProtoMember(4)]
		public double Y
		{
			get { return y; }
			set { Set (ref y, value, "Y"); }
		}

		/// <summary>
		/// Setting Location assigns X and then Y separately, so a change notice is raised for each
		/// axis that changes.
		/// </summary>
		public Point Location
		{
			get { return new Point (X, Y); }
			set
			{
				X = value.X;
				Y = value.Y;
			}
		}

		int order;

		/// <summary>
		/// So that the original layouts can be preserved.
		/// </summary>
		[DataMember]
		[ProtoMember(5)]
		public int SortOrder
		{
			get { return order; }
			set { Set (ref order, value, "SortOrder"); }
		}

		[IgnoreDataMember]
		[ProtoMember(6)]
		public List<Guid> InputIds
		{
			get
			{
				// A shared input is recorded by the Id of its first GroupLine, not by its own Id.
				// If it has no GroupLine, it is logged and left out, so the list can be shorter
				// than Inputs.
				var returnIds = new List<Guid> ();

				foreach (var i in Inputs)
				{
					var InputAsSharedOrInput = i as SharedOrInput;
					if (InputAsSharedOrInput.IsNotNull ())
					{
						// This scans every GroupLine in the store for each shared input, each time
						// the getter runs.
						var groupLine = Store.All<GroupLine> ().Where (g =>
							g.SharedOrInputBlockId == InputAsSharedOrInput.Id).FirstOrDefault ();

						if (groupLine.IsNotNull ())
							returnIds.Append (groupLine.Id);
						else
						{							
							Log.AtError ("Operator Block's connected Shared Input Block has no defined GroupLines");
						}
					}
					else
						returnIds.Append (i.Id);
				}

				if (returnIds == null)
				{
					Log.AtError ("Found Null Input Ids in Operator Block");
					return new List<Guid> ();
				}
				
				return new List<Guid> (returnIds);
			}
			// The setter only caches the value, and the getter always rebuilds the list from
			// Inputs.
			set { Cache (value); }
		}

		[NonSerialized]
		ICommand openBlockHelpCommand;

		[IgnoreDataMember]
		[ProtoIgnore]
		public ICommand OpenBlockHelp
		{
			get { return openBlockHelpCommand; }
			set { openBlockHelpCommand = value; }
		}

		#endregion

		#region Child Relationships

		/// <summary>
		/// <i>Note:</i> We are using the Record's <c>Data</c> dictionary to
		/// cache Inputs, so this is actually IEnumerable, not Lazy
		/// </summary>
		[BelongsTo]
		[IgnoreDataMember]
		public IEnumerable<InputBlock> InputBlocks
		{
			get { return ResolveRelationship (() => InputBlocks); }
			set { Cache (value); }
		}

		[BelongsTo]
		[IgnoreDataMember]
		public IEnumerable<SharedOrInput> SharedOrInputBlocks
		{
			get { return ResolveRelationship (() => SharedOrInputBlocks); }
			set { Cache (value); }
		}

		[BelongsTo]
		[IgnoreDataMember]
		public IEnumerable<SegmentBlock> SegmentBlocks
		{
			get { return ResolveRelationship (() => SegmentBlocks); }
			set { Cache (value); }
		}

		/// <summary>
		/// <i>Note:</i> We are using the Record's <c>Data</c> dictionary to
		/// cache Inputs, so this is actually IEnumerable, not Lazy
		/// </summary>
		[BelongsTo]
		[IgnoreDataMember]
		public IEnumerable<OperatorBlock> InputOperatorBlocks
		{
			get { return ResolveRelationship (() => InputOperatorBlocks); }
			set { Cache (value); }
		}

		/// <summary>
		/// Inputs are the blocks that feed this block.  This is read-only because it is assembled from the
		/// input relationships.
		/// </summary>
		[ProtoIgnore]
		[IgnoreDataMember]
		[SubSonicIgnore]
		[BelongsTo ("OperatorId", 4, 1)]
		public virtual IEnumerable<Record> Inputs
		{
			get
			{
				// Null relationship collections are skipped, so the result is empty and never
				// null.
				var inputs = new List<Record> ();

				if (InputBlocks.IsNotNull ())
					inputs.Append (InputBlocks);

				if (SharedOrInputBlocks.IsNotNull ())
					inputs.Append (SharedOrInputBlocks);

				if (SegmentBlocks.IsNotNull ())
					inputs.Append (SegmentBlocks);

				if (InputOperatorBlocks.IsNotNull ())
					inputs.Append (InputOperatorBlocks);

				return inputs;
			}
		}

		[Has]
		[IgnoreDataMember]
		public IEnumerable<OperatorBlock> OutputOperatorBlocks
		{
			get { return ResolveRelationship (() => OutputOperatorBlocks); }
			set { Cache (value); }
		}

		[Has]
		[IgnoreDataMember]
		public IEnumerable<Relay> Relays
		{
			get { return ResolveRelationship (() => Relays); }
			set { Cache (value); }
		}

		[Has]
		[IgnoreDataMember]
		public IEnumerable<SharedOrOutput> SharedOrOutputBlocks
		{
			get { return ResolveRelationship (() => SharedOrOutputBlocks); }
			set { Cache (value); }
		}

		/// <summary>
		/// Like <c>Inputs</c>, there can be many different blocks that this block refers to as children, so we're 
		/// creating a new property that will span the various types of blocks that could become outputs.
		/// </summary>
		[ProtoIgnore]
		[IgnoreDataMember]
		[SubSonicIgnore]
		[Has (Cardinality = Cardinality.OneOrMore)]
		public IEnumerable<Record> Outputs
		{
			get
			{
				// Like Inputs, the order is fixed as relays, shared outputs, then output
				// operators, and null collections are skipped.
				var outputs = new List<Record> ();

				if (Relays.IsNotNull ())
					outputs.Append (Relays);

				if (SharedOrOutputBlocks.IsNotNull ())
					outputs.Append (SharedOrOutputBlocks);

				if (OutputOperatorBlocks.IsNotNull ())
					outputs.Append (OutputOperatorBlocks);

				return outputs;
			}
		}

		#endregion

		#region Process
		#endregion

		#region Parent Relationships

		[ProtoIgnore]
		[IgnoreDataMember]
		[SubSonicIgnore]
		[Parent (typeof (Module))]
		[DualPurpose ("ModuleId")]
		public Guid ParentId
		{
			// ParentId is just another name for ModuleId, so writing either one changes both.
			get { return ModuleId; }
			set { ModuleId = value; }
		}

		#endregion


		#region Utilities


		#endregion

		#region Boilerplate
		protected override IQueryableRecord GetQuery ()
		{
			return new RecordQuery<OperatorBlock> (this);
		}

		public override IList<Record> GetDependencies ()
		{
			// Only this block, its output operator blocks and its input blocks are listed. Other
			// input and output kinds are not included.
			return
				new List<Record> {this}.
					Append (OutputOperatorBlocks).
					Append (InputBlocks);
		}
		
		public override string ToString ()
		{
			return "OperatorBlock";
		}

		[SubSonicIgnore]
		[IgnoreDataMember]
		public object RelativeId
		{
			// Built from SortOrder, so two blocks with the same SortOrder give the same
			// RelativeId.
			get { return "Operator" + SortOrder; }
		}

		public Record GetParent ()
		{
			return Store.Single<Module> (ParentId);
		}
		#endregion
	}
}
