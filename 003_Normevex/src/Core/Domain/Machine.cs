/*
 * A Record carrying a tag name and a Guid-keyed dictionary of Channel objects; the constructor
 * starts Channels empty rather than null.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
	public class Machine : Record 
	{
		private Dictionary<Guid, Channel> channels = new Dictionary<Guid, Channel>();
		
		public Machine()
		{
			Channels = new Dictionary<Guid, Channel>();
		}

		protected override global::Normevex.Core.Interfaces.IQueryableRecord GetQuery()
		{
			return new RecordQuery<Machine>(this);
		}

		[DataMember]
		[SubSonicIgnore]
		public Dictionary<Guid, Channel> Channels { get; set; }

		[DataMember]
		public string TagName { get; set; }

		/// <summary>
		/// False only when there is exactly one channel and it is a phase-trigger channel; kept out
		/// of serialization and storage.
		/// </summary>
		[IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
		public bool IsNotSinglePhaseTriggerChannel { get { return Channels.Values.Count != 1 || Channels.Values.First().IsPhaseTrigger() == false; } }

		public override string ToString()
		{
			return TagName;
		}
	}
}
