/*
 * Fails a string property longer than a maximum, formatting a localized LengthError with the
 * localized property name and the limit.
 */
using Normevex.Core.Client;

namespace Normevex.Core.Model.Meta
{
	public class LengthAttribute : ValidationAttribute, IValidation
	{
		public const string LengthError = "LengthError";
		int maximum;

		public LengthAttribute( int maximum )
		{
			this.maximum = maximum;
		}

		public string Validate( Record record, string property )
		{
			// The limit is inclusive: with maximum 10, a 10-character value passes and an
			// 11-character value fails.
			if ( record.Value<string>( property ).Length <= maximum )
			{
				return string.Empty;
			}

			return string.Format(
				StringTable.Get( LengthError ),
				StringTable.Get( property ),
				maximum
			);
		}

		public ValidationSeverity Severity
		{
			get { return ValidationSeverity.Error; }
		}
	}
}
