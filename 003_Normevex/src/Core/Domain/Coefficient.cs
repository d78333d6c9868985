/*
 * Holds one row of coefficient terms for a transducer type, together with an inclusive maximum.
 * InitializeCoefficients fills the UI collection and subscribes to each term, so any change to a
 * term's Value runs TermChanged. TermChanged rebuilds CoefficientTermsSeries, the list that is
 * serialized, with trailing zeros trimmed, and then notifies the row header properties.
 * RowHeaderDescription, RowHeaderColor and RangeStart form a chain: the description getter writes
 * the field that the color reads, and RangeStart reads the color, so the description has to be
 * read first.
 */
using System.Collections.Generic;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain
{
	[DataContract]
	[ProtoContract]
	public class Coefficient : Record
	{
		public const Int32 MaximumCoefficients = 15;
		Double maximum;
		Guid transducerTypeId = Guid.Empty;
		CoefficientType coefficientType;
		List<Double> coefficientTermsSeries;
		String rowHeaderDescription = String.Empty;
		SolidColorBrush rowHeaderColor;
		ObservableCollection<CoefficientTerm> coefficientTerms;
		Int32 termsCount = 0;


		#region Protobuf properties
		[ProtoMember( 1 )]
		[DataMember]
		public Double InclusiveMaximum
		{
			get { return maximum; }
			set { Set( ref maximum, value, "InclusiveMaximum" ); }
		}

		[IgnoreDataMember]
		public IEnumerable<Transducer> AvailableTransducers { get; set; }

		[ProtoMember( 2 )]
		[DataMember]
		public Guid TransducerTypeId
		{
			get { return transducerTypeId; }
			set { Set( ref transducerTypeId, value, "TransducerTypeId" ); }
		}

		[DataMember]
		[ProtoIgnore]
		[SubSonic.SqlGeneration.Schema.SubSonicIgnore]
		public CoefficientType CoefficientType
		{
			get { return coefficientType; }
			set { Set( ref coefficientType, value, "CoefficientType" ); }
		}

		[DataMember]
		[ProtoMember( 3 )]
		public int CoefficientTypeId
		{
			// CoefficientType is excluded from protobuf and SubSonic, so this integer twin carries
			// it; its setter goes through CoefficientType, so the change still passes through Set.
			get { return (int)CoefficientType; }
			set { CoefficientType = (CoefficientType)value; }
		}

		[DataMember]
		[ProtoMember( 4 )]
		public List<Double> CoefficientTermsSeries
		{
			get
			{
				( coefficientTermsSeries.IsNull() ).If( () => coefficientTermsSeries = new List<Double>() );
				return coefficientTermsSeries;
			}
			set { Set( ref coefficientTermsSeries, value, "CoefficientTermsSeries" ); }
		}
		#endregion

		#region Database UI Properties
		public String RowHeaderDescription
		{
			get
			{
				// A sum of zero or less, such as all-zero terms or 0.5 and -1, marks the row as a
				// range start; a positive sum such as 0.2 clears the label.
				Double total = 0;
				foreach ( CoefficientTerm coefficientTerm in CoefficientTermsCollection )
				{
					total += coefficientTerm.Value;
				}
				if ( total > 0 )
				{
					rowHeaderDescription = String.Empty;
				}
				else
				{
					rowHeaderDescription = "Range Start";
					Notify( "RowHeaderColor" );
				}
				return rowHeaderDescription;
			}
			set { }
		}

		public SolidColorBrush RowHeaderColor
		{
			get
			{
				// Reads the field last written by RowHeaderDescription, so the color stays white
				// until that getter has produced the label; each read creates a new brush.
				if ( rowHeaderDescription.IsNotNull() )
				{
					if ( rowHeaderDescription.Equals( String.Empty ) )
					{
						rowHeaderColor = new SolidColorBrush( Colors.White );
					}
					else
					{
						rowHeaderColor = new SolidColorBrush( Colors.LightBlue );
					}
				}
				return rowHeaderColor;
			}
			set { }
		}

		public Boolean RangeStart
		{
			get
			{
				if ( RowHeaderColor.Color == Colors.LightBlue )
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			set { }
		}
		#endregion


		#region Ui Properties
		[IgnoreDataMember]
		[ProtoIgnore]
		public ObservableCollection<CoefficientTerm> CoefficientTermsCollection
		{
			get
			{
				( coefficientTerms.IsNull() ).If( () => coefficientTerms = new ObservableCollection<CoefficientTerm>() );
				return coefficientTerms;
			}
			set
			{
				Set( ref coefficientTerms, value, "CoefficientTermsCollection" );
			}
		}

		public void InitializeCoefficients( Int32 terms )
		{

			// The count check means repeated calls only add terms until the collection holds the
			// requested number; existing terms keep their values and handlers.
			terms.Times( t => ( CoefficientTermsCollection.Count >= terms ).Not()
				.If( () =>
				{
					var coefficientTerm = new CoefficientTerm { Number = t, Id = Guid.NewGuid() };
					CoefficientTermsCollection.Add( coefficientTerm );
					coefficientTerm.PropertyChanged += ( sender, e ) => ( e.PropertyName.Equals( "Value" ) ).If( TermChanged );
				} ) );
			termsCount = terms;
		}

		void TermChanged()
		{
			BuildCoefficientTermsSeries();
			Change( "CoefficientTermsSeries" );
			Notify( "RowHeaderDescription" );
			Notify( "RowHeaderColor" );
		}

		void BuildCoefficientTermsSeries()
		{
			CoefficientTermsSeries.Clear();
			CoefficientTerm[] terms = CoefficientTermsCollection.ToArray();
			int max = -1;
			// Scans from the end for the last nonzero term, so trailing zeros are dropped and
			// inner zeros stay: values 1.5, 0, 2, 0, 0 give max 2 and the series 1.5, 0, 2. All
			// zeros leave max at -1 and produce an empty series.
			for ( var i = CoefficientTermsCollection.Count - 1; i >= 0; i-- )
			{
				if ( terms[i].Value != 0 )
				{
					max = i;
					break;
				}
			}

			for ( var i = 0; i <= max; i++ )
			{
				CoefficientTermsSeries.Add( terms[i].Value );
			}
		}
		#endregion

		protected override IQueryableRecord GetQuery()
		{
			return new RecordQuery<Coefficient>(this);
		}
	}
}
