/*
 * Checks that exactly a given number of records in a collection property have a named property
 * equal to Value. Otherwise it returns a mismatch message such as "Items.Kind : 2 != 3".
 */
using System.Collections;

namespace Normevex.Core.Model.Meta
{
	public class CountAttribute : ValidationAttribute, IValidation
	{
		private int count;

		public string Property { get; set; }
		public object Value { get; set; }

		public CountAttribute(int count)
		{
			this.count = count;
		}

		public string Validate(Record record, string property)
		{
			// Only an exact empty string for Property skips the check.
			if (Property != string.Empty)
			{
				IEnumerable collection = record.Value<IEnumerable>( property );
				int foundCount = 0;

				foreach (var item in collection)
				{
					// Each item is cast to Record, and its value is matched against Value through
					// that value's own Equals.
					if (( item as Record ).Value<object>( Property ).Equals( Value ))
					{
						foundCount++;
					}
				}

				if (foundCount != count)
				{
					return property + "." + Property + " : " + foundCount + " != " + count;
				}
			}

			return string.Empty;
		}
	}
}
