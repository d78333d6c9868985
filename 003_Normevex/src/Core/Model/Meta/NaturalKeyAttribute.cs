/*
 * Reports a duplicate when another record of the same kind in the record's store shares the
 * validated property's value and the values of every extra property listed in the constructor.
 * Validate snapshots the extra values first, then scans the store and returns at the first match.
 */
using System;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model.Meta
{
	public class NaturalKeyAttribute : ValidationAttribute, IValidation
	{
		readonly string[] properties;

		public NaturalKeyAttribute( params string[] properties )
		{
			this.properties = properties;
		}

		public string Validate( Record record, string property )
		{
			var values = new Tuple<string, object>[properties.Length];
			object value = record.Value<object>( property );

			properties.Each( ( i, prop ) => values[i] = Tuple.Create( prop, record.Value<object>( prop ) ) );

			using ( var allRecords = record.Store.All( record ).GetEnumerator() )
			{
				while ( allRecords.MoveNext() )
				{
					Record r = allRecords.Current;

					// Records with the same Id are skipped, so a record never clashes with itself.
					if ( r.Id != record.Id && value.Equals( r.Value<object>( property ) ) )
					{
						// With no extra properties, the validated property alone is the key.
						if ( values.Any() == false ||
							values.All( v => object.Equals( r.Value<object>( v.Item1 ), v.Item2 ) ) )
						{
							// e.g. property "Name" with extras {"Slot"} gives "Duplicate Natural
							// Key on Properties: Name, Slot".
							return "Duplicate Natural Key on Properties: " + property +
								properties.Aggregate( string.Empty, ( old, next ) => old + ", " + next );
						}
					}
				}
			}

			return string.Empty;
		}
	}
}
