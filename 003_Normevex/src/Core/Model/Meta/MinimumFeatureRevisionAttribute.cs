/*
 * Rejects enabling a feature on a record when the module it belongs to reports a revision older
 * than the attribute requires. Validate acts only when the property equals the feature value,
 * which is true by default or given by the four-argument constructor. It finds the module by
 * resolving path "/" in the record's store and looks up that module's information in the in-memory
 * store. The system revision is compared unless useSystemValue is false, in which case the
 * firmware revision is used.
 */
using System;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model.Meta
{
	[AttributeUsage( AttributeTargets.Property, AllowMultiple = true )]
	public class MinimumFeatureRevisionAttribute : ValidationAttribute, IValidation
	{
		private int major;
		private int minor;

		public const string FWRevisionDoesNotSupportFeature = "FWRevisionDoesNotSupportFeature";

		public MinimumFeatureRevisionAttribute( int major, int minor, object new_feature_value, bool useSystemValue = true ) : this( major, minor, useSystemValue )
		{
			this.new_feature_value = new_feature_value;
		}
		/// <summary>
		/// Field initializers run before any constructor body, so the four-argument constructor's
		/// assignment replaces this true default.
		/// </summary>
		object new_feature_value = true;
		bool use_system_version = true;
		public MinimumFeatureRevisionAttribute( int major, int minor, bool useSystemValue = true )
		{
			this.major = major;
			this.minor = minor;
			this.use_system_version = useSystemValue;
		}

		public string Validate( Record record, string property )
		{
			string result = string.Empty;
			if ( record.Value<object>( property ).Equals( new_feature_value ) )
			{
				// The record at path "/" in the record's own store is taken as its module, and its
				// Id keys the information lookup.
				Guid moduleId = record.Store.GetRecord( record, "/" ).Id; // grab the module the monitoring record is attached to
				ModuleInformation monitoring = All.AllStores[Stores.InMemory]
						.Single( new ModuleInformation { Id = moduleId } ); // fetch the monitoring module information record

				// Ignore null since this build fails in test environment
				if (monitoring.IsNotNull())
				{
					// Both halves of the revision come from the same source, system or firmware,
					// so they are never mixed.
					int systemMajor = use_system_version ? monitoring.SystemMajorRevision : monitoring.FirmwareMajorRevision;
					int systemMinor = use_system_version ? monitoring.SystemMinorRevision : monitoring.FirmwareMinorRevision;

					if ( monitoring != null ) // there is not going to be information if there is not enough information in monitoring
					{
						// Compared major first, then minor: requiring 2.3, a module at 2.1 or 1.9
						// fails, while 2.3 or 3.0 passes.
						if ( systemMajor < major ||
							 (systemMajor == major && systemMinor < minor) )
						{
							result = StringTable.Get( FWRevisionDoesNotSupportFeature );
						}
					}
				}
			}
			return result;
		}

		public ValidationSeverity Severity
		{
			get { return ValidationSeverity.Error; }
		}
	}
}
