/*
 * Checks the number of records in a collection property against the attribute's cardinality,
 * returning a translated message keyed by ErrorId or an empty string. The parameterless
 * constructor sets N, which disables checking. The two-number constructor sets Fixed with an
 * inclusive range. OneOrMore is reachable only by assigning Cardinality after construction.
 */
using System.Collections;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core.Model.Meta
{
	public class HasAttribute : RelationshipAttribute, IValidation
	{
		public Cardinality Cardinality { get; set; }
		public string ErrorId { get; set; }
		public string Through { get; set; }
		public string ThroughAssociation { get; set; }

		private int minimum;
		/// <summary>
		/// Default upper bound of 1 is replaced by whichever constructor sets Fixed.
		/// </summary>
		private int maximum = 1;

		public HasAttribute()
		{
			ErrorId = "HasAttributeError";
			this.Cardinality = Cardinality.N;
		}

		/// <summary>
		/// This constructor uses the default ErrorId when reporting.
		/// </summary>
		public HasAttribute( int minimum, int maximum )
		{
			ErrorId = "HasAttributeError";
			this.Cardinality = Cardinality.Fixed;
			this.minimum = minimum;
			this.maximum = maximum;
		}

		public override string Validate( Record record, string property )
		{
			if (this.Cardinality == Cardinality.N)
			{
				//no validation for N
				return string.Empty;
			}			

			int count = record.Value<IEnumerable>( property ).Cast<Record>().Count();

			if (this.Cardinality == Cardinality.OneOrMore && count == 0)
			{
				return ErrorId.Translate();
			}
			else if (this.Cardinality == Cardinality.Fixed && maximum == minimum && count != maximum && maximum == 0)
			{
				// A violated exact range of zero reports SharedOrDirectConnection instead of
				// ErrorId, e.g. Has(0, 0) with two items.
				return "SharedOrDirectConnection".Translate();
				
			}else if (this.Cardinality == Cardinality.Fixed && (count < minimum || count > maximum))
			{
				// Inclusive range: Has(1, 3) accepts 1 to 3 items, while 0 or 4 items report
				// ErrorId.
				return ErrorId.Translate();
			}
			return string.Empty;
		}
	}
}
