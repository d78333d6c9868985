/*
 * Rejects a string property that contains any token from a space-separated list, reporting an
 * error built from localized strings. The constructor splits the list once. Validate stops at the
 * first token found and formats the message with the localized field name and the whole original
 * list.
 */
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Extensions;

namespace Normevex.Core.Model.Meta
{
	public sealed class IllegalCharactersAttribute : ValidationAttribute, IValidation
	{
		/// <summary>
		/// Space-separated token lists; the name list differs only by adding a slash.
		/// </summary>
		public const string AFIllegalCharacters = "` * ' \" ; [ ] { } \\ ? |";
		public const string NameIllegalCharacters = "` * ' \" ; [ ] { } \\ ? | /";
		public const string IllegalCharacterError = "IllegalCharacterError";

		public const string NameStringId = "Name";
		public const string MeasurementNameStringId = "Measurement";

		readonly string[] illegalCharacterList;
		readonly string illegalCharacters;
		readonly string stringNameId;

		public IllegalCharactersAttribute( string illegalCharacters, string stringNameId )
		{
			this.illegalCharacters = illegalCharacters;
			this.stringNameId = stringNameId;
			// Splitting on single spaces makes each character its own token, e.g. "` * '" becomes
			// three entries; any doubled space would yield an empty token, which Contains matches
			// in every string.
			illegalCharacterList = illegalCharacters.Split( ' ' );
		}

		public string Validate( Record record, string property )
		{
			string error = string.Empty;
			string currentValue = record.Value<string>( property );

			if ( illegalCharacterList.IsNotNull() )
			{
				foreach ( string character in illegalCharacterList )
				{
					if ( currentValue.Contains( character ) )
					{
						// Format arguments are the localized field name as {0} and the unsplit
						// token list as {1}.
						error = string.Format(
							StringTable.Get( IllegalCharacterError ),
							StringTable.Get( stringNameId ),
							illegalCharacters
						);

						break;
					}
				}
			}

			return error;
		}

		/// <summary>
		/// Severity is fixed at Error for every failure.
		/// </summary>
		public ValidationSeverity Severity
		{
			get { return ValidationSeverity.Error; }
		}
	}
}
