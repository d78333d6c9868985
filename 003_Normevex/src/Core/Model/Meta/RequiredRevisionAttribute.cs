/*
 * Rejects a record's property when the firmware of the module referenced by another property is
 * older than a required revision. The required revision is either fixed by the constructor or read
 * from the record's metadata values FirmwareMajorRevision and FirmwareMinorRevision. A required
 * major of 0 turns the check off. When a feature value is given, the check runs only while the
 * property equals it. The module's information is looked up in the in-memory store by slot number,
 * and a missing entry passes.
 */
using System;
using System.Linq;
using Normevex.Core.Interfaces;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core.Model.Meta
{
	[AttributeUsage( AttributeTargets.Property, AllowMultiple = true )]
	public class RequiredRevisionAttribute : ValidationAttribute, IValidation
	{
		public const string RequiredRevisionError = "RequiredRevisionError";
		readonly bool useMetadata;
		readonly int major;
		readonly int minor;
		readonly string module_property = string.Empty;
		readonly object newFeatureValue;

		public RequiredRevisionAttribute( string module_property, int major, int minor )
		{
			useMetadata = false;
			this.major = major;
			this.minor = minor;
			this.module_property = module_property;
		}

		public RequiredRevisionAttribute( string module_property )
		{
			useMetadata = true;
			this.module_property = module_property;
		}

		public RequiredRevisionAttribute( string module_property, int major, int minor, object new_feature_value ) : this( module_property, major, minor )
		{
			newFeatureValue = new_feature_value;
		}

		public string Validate( Record record, string property )
		{
			string result = string.Empty;
			// Metadata revisions are cast to int, so the metadata must hold int values for these
			// names.
			int rev_maj = useMetadata ? (int)record.Meta.GetProperty( "FirmwareMajorRevision" ) : major;
			int rev_min = useMetadata ? (int)record.Meta.GetProperty( "FirmwareMinorRevision" ) : minor;
			object curent = record.Value<object>( property );
			// Without a feature value, every property value counts as enabling the feature.
			bool featureEnabled = newFeatureValue.IsNull() || curent.Equals( newFeatureValue );

			// Both operands are already computed bools, so the non-short-circuiting & gives the
			// same result as &&.
			if ( rev_maj != 0 & featureEnabled )
			{
				// module_property names a property holding a Module, whose SlotNumber is matched
				// against ModuleInformation.Number.
				var module = record.GetProperty( module_property ) as Normevex.Core.Domain.Module;
				// Get the module id for this record manually and ask the information store
				// for that information.
				Normevex.Core.Domain.ModuleInformation info = All.AllStores[Stores.InMemory]
					.All( new Normevex.Core.Domain.ModuleInformation() )
					.FirstOrDefault( m => m.Number == module.SlotNumber );

				// This will occur when in a test context and there is not a monitoring computer
				if (info != null)
				{
					// Compared major first, then minor: requiring 3.2, firmware 3.1 fails, while
					// 3.2 or 4.0 passes.
					if ( info.FirmwareMajorRevision < rev_maj ||
						(info.FirmwareMajorRevision == rev_maj && info.FirmwareMinorRevision < rev_min) )
					{
						// When metadata exists, the message names its display name; otherwise a
						// generic feature string is returned.
						if ( record.Meta.IsNotNull() )
						{
							result = string.Format(
								RequiredRevisionError.Translate(),
								record.Meta.DisplayName
							);
						}
						else
						{
							result = StringTable.Get( "FWRevisionDoesNotSupportFeature" );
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
