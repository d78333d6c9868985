/*
 * Fails a float property below zero, reporting a localized NotNegativeError with the localized
 * property name.
 */
using Normevex.Core.Client;

namespace Normevex.Core.Model.Meta
{
	public class NotNegativeAttribute : ValidationAttribute, IValidation
	{
		public const string NotNegativeError = "NotNegativeError";

		public NotNegativeAttribute()
		{
		}

		public string Validate( Record record, string property )
		{
			float value = record.Value<float>( property );

			return Check( value, property );
		}

		public string Check( float value, string source )
		{
			// Zero passes and -0.1 fails; Check can be called directly with a value and the string
			// id of its source.
			if ( value >= 0f )
			{
				return string.Empty;
			}

			return string.Format(
				StringTable.Get( NotNegativeError ),
				StringTable.Get( source )
			);
		}

		public ValidationSeverity Severity
		{
			get { return ValidationSeverity.Error; }
		}
	}
}
