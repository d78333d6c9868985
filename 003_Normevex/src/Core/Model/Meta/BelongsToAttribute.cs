/*
 * Validates how many related records a collection property holds, using the cardinality set by the
 * chosen constructor. Validate skips cardinality N entirely, and skips any record whose IsActive
 * property reads false. Otherwise it counts the collection and returns a translated message, or an
 * empty string when the count fits. The constructor that names another property lets records whose
 * numeric value of that property equals a given number be held to an exact count instead of
 * one-or-more.
 */
using System.Collections;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core.Model.Meta
{
	public class BelongsToAttribute : RelationshipAttribute, IValidation
	{
		public Cardinality Cardinality { get; set; }

		/// <summary>
		/// Inclusive count bounds used only by Fixed cardinality; the parameterless constructor
		/// leaves them at 0 and int.MaxValue.
		/// </summary>
		private int minimum;
		private int maximum = int.MaxValue;

		/// <summary>
		/// Set only by the three-argument constructor; when exceptionPropertyName is null or empty,
		/// no exception rule applies.
		/// </summary>
		private readonly string exceptionPropertyName;
		private readonly int exceptionPropertyValue;
		private readonly int exceptionFixedCardinalityN;

		public BelongsToAttribute()
		{
			this.Cardinality = Cardinality.N;
		}

		public BelongsToAttribute( int n )
		{
			this.Cardinality = Cardinality.Fixed;
			this.minimum = n;
			this.maximum = n;
		}

		public BelongsToAttribute( int minimum, int maximum )
		{
			this.Cardinality = Cardinality.Fixed;
			this.minimum = minimum;
			this.maximum = maximum;
		}

		/// <summary>
		/// e.g. BelongsTo("Kind", 2, 1) requires at least one related record, but exactly one when
		/// the record's Kind is 2.
		/// </summary>
		public BelongsToAttribute( string property, int propertyValue, int matchingCardinalityN )
		{
			this.Cardinality = Cardinality.OneOrMore;
			this.exceptionPropertyName = property;
			this.exceptionPropertyValue = propertyValue;
			this.exceptionFixedCardinalityN = matchingCardinalityN;
		}

		public override string Validate( Record record, string property )
		{
			if (this.Cardinality == Cardinality.N)
			{
				//no valiation for N
				return string.Empty;
			}
			
			bool shouldvalidate = true;

			// Records with an IsActive property are checked only while it is true; the value is
			// cast to bool.
			System.Reflection.PropertyInfo propertyinfoisActive = record.GetType().GetProperty( "IsActive" );

			if (propertyinfoisActive != null)
			{
				shouldvalidate = (bool)propertyinfoisActive.GetValue( record );
			}
			if (shouldvalidate)
			{
				Cardinality dynamicCardinality = this.Cardinality;
				int dynamicMinimum = minimum;
				int dynamicMaximum = maximum;


				// The override replaces cardinality and both bounds only for this call; the
				// attribute's own fields stay unchanged for other records.
				if (exceptionPropertyName.IsNotNullOrEmpty())
				{
					System.Reflection.PropertyInfo propertyInfoException = record.GetType().GetProperty( exceptionPropertyName );
					if (propertyInfoException != null)
					{
						object propertyValueObject = propertyInfoException.GetValue( record );

						if (propertyValueObject.IsNumeric() && System.Convert.ToInt32( propertyValueObject ) == exceptionPropertyValue)
						{
							dynamicCardinality = Cardinality.Fixed;
							dynamicMinimum = exceptionFixedCardinalityN;
							dynamicMaximum = exceptionFixedCardinalityN;
						}
					}
				}


				// Every item in the collection is cast to Record before counting.
				int count = record.Value<IEnumerable>( property ).Cast<Record>().Count();

				if (dynamicCardinality == Cardinality.OneOrMore && count == 0)
				{
					return "CardinalityOneOrMore".Translate();
				}
				else if (dynamicCardinality == Cardinality.Fixed && dynamicMaximum == dynamicMinimum && count != dynamicMaximum)
				{
					// An exact count of zero that is violated gets its own message; e.g.
					// BelongsTo(0) with two items returns SharedOrDirectConnection.
					if (dynamicMaximum == 0)
					{
						return "SharedOrDirectConnection".Translate();
					}
					return "CardinalityOne".Translate();
				}
				else if (dynamicCardinality == Cardinality.Fixed && (count < dynamicMinimum || count > dynamicMaximum))
				{
					// Range case, e.g. BelongsTo(1, 3) with 0 or 4 items; an exact-count mismatch
					// never reaches this branch.
					return "CardinalityOneOrMore".Translate();
				}
			}
			return string.Empty;
		}
	}
}
