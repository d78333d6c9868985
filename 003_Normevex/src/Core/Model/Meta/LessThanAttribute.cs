/*
 * Requires a float property to be strictly less than another float property of the same record,
 * named by target.
 */
using Normevex.Core.Client;

namespace Normevex.Core.Model.Meta
{
	public class LessThanAttribute : ValidationAttribute, IValidation
	{
		public const string LessThanError = "LessThanError";
		string target;

		public LessThanAttribute( string target )
		{
			this.target = target;
		}

		public string Validate( Record record, string property )
		{
			var targetVal = record.Value<float>( target );
			var value = record.Value<float>( property );

			return Check( targetVal, value, property );
		}

		/// <summary>
		/// Check can be called directly. Equal values fail, e.g. max 5 with value 5 reports
		/// LessThanError with the localized target name, the limit and the localized source name.
		/// </summary>
		public string Check( float max, float value, string source )
		{
			if ( value < max )
			{
				return string.Empty;
			}

			return string.Format(
				StringTable.Get( LessThanError ),
				StringTable.Get( target ),
				max,
				StringTable.Get( source )
			);
		}

		public ValidationSeverity Severity
		{
			get { return ValidationSeverity.Error; }
		}
	}
}
