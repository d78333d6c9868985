/*
 * Restricts a property to a set of options depending on another property, the determinator, which
 * is compared with EqualsValue (true by default). When the determinator equals EqualsValue, the
 * value must be one of the options. With ApplyInverse set, when the determinator equals the
 * opposite bool, the value must not be one of them.
 */
using System.Linq;
using Normevex.Core.Extensions;

namespace Normevex.Core.Model.Meta
{
	public class SelectionAttribute : ValidationAttribute, IValidation
	{
		readonly string determinator;
		readonly object[] options;

		public bool ApplyInverse { get; set; }
		public bool EqualsValue { get; set; }

		public SelectionAttribute( string determinator, params object[] options )
		{
			EqualsValue = true;
			ApplyInverse = false;

			this.determinator = determinator;
			this.options = options;
		}

		public string Validate( Record record, string property )
		{
			object propSelection = record.Value<object>( determinator );
			object prop_val = record.Value<object>( property );

			// Equals between the determinator's value and a boxed bool means a determinator that
			// is not a bool never matches either branch.
			if (propSelection.Equals(EqualsValue) && options.Any( o => o.Equals( prop_val ) ).Not())
			{
				// The options text starts with a separator, e.g. options 1 and 2 produce ", 1, 2".
				return property + " must be one of the following: " +
					options.Aggregate( string.Empty, ( old, next ) => old + ", " + next );
			}
			else if (ApplyInverse &&
				 propSelection.Equals(EqualsValue.Not()) && options.Any( o => o.Equals( prop_val ) ))
			{
				return property + " must NOT be one of the following: " +
					options.Aggregate( string.Empty, ( old, next ) => old + ", " + next );
			}

			return string.Empty;
		}
	}
}
