using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ProtoBuf;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.Core.Extensions;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
	/// <summary>
	/// This class is used to view channels in a module because they are arguable a channel group in the configurator application.
	/// This also serves the purpose of giving the spatial location of the module.
	/// </summary>
	[ProtoContract]
	[Composite]
	public class ModuleRecordView : Record, IViewSelectable
	{
		/// <summary>
		/// Composite view pairing a module with the system record whose ModuleId matches it.
		/// </summary>
		Module module;
		SystemRecord systemRecord;

		[DataMember]
		[ProtoMember(1)]
		public Module Module
		{
			get { return module; }
			set
			{
				Set( ref module, value, "Module" );
			}
		}

		[DataMember]
		[ProtoMember(2)]
		public SystemRecord SystemRecord
		{
			get { return systemRecord; }
			set { Set( ref systemRecord, value, "SystemRecord" ); }
		}

        /// <summary>
        /// We are overriding the DisplayName so that the configurator and other applications display meaningful text
        /// for this group record.
        /// </summary>
        [SubSonicIgnore, IgnoreDataMember]
		public override String DisplayName
        {
            get
            {
                var result = "";

                if (Module.IsNotNull())
                    result = Module.Name;

                return result;
            }
        }

        public override IList<Record> GetItems()
        {
        	// The view itself is appended after the query items.
        	return Query.Items.ToList().Append( this );
        }
		#region Query Management
		protected override IQueryableRecord GetQuery()
		{
			// Queries run against Module; each view persists as its module plus system record, and
			// loaded modules are rebuilt via ConvertFrom.
			return new CustomRecordQuery<ModuleRecordView>( this, typeof( Module ), All, view => new List<Record> { view.Module }.Append( view.SystemRecord ), ConvertFrom );
		}

		static ModuleRecordView ConvertFrom( IRepository repo, Record rec )
		{
			// A record that is not a Module leaves v null and the next line throws.
			var v = rec as Module;

			return new ModuleRecordView
			{
				Id = v.Id,
				Module = v,
				SystemRecord = repo.All<SystemRecord>().FirstOrDefault( t => v.Id == t.ModuleId)
			};
		}

		/// <summary>
		/// Loads both tables once and matches in memory instead of one query per module.
		/// </summary>
		IEnumerable<ModuleRecordView> All( IRepository repo )
		{
			var modules = repo.All<Module>().ToList();
			var sysRecords = repo.All<SystemRecord>().ToList();
			return modules.ConvertAll( v => new ModuleRecordView
			{
				Id = v.Id,
				Module = v,
				SystemRecord = sysRecords.FirstOrDefault( t => v.Id == t.ModuleId)
			} );
		}
		#endregion

		public override string ToSearchString( String criteria )
		{
			String t = String.Empty;

			// Module is assumed non-null here; Module.Meta may be null and is then skipped.
			if ( Module.Meta.IsNotNull() )
				t += Module.Meta.DisplayName + " ";

			t += Module.Name + " ";
			t += Module.Notes + " ";
			return base.ToSearchString( "" ) + " " + t;
		}

		[IgnoreDataMember, SubSonicIgnore]
		public string ViewName
		{
			// Throws if Module or its Meta is null or Meta is not a ModuleType.
			get { return ( Module.Meta as ModuleType ).ViewName; }
		}

	}
}
