/*
 * Holds one numbered coefficient value for a Coefficient row; Coefficient listens for the change
 * name "Value" from this class to rebuild its serialized series.
 */
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain
{
	[DataContract]
	[ProtoContract]
	public class CoefficientTerm : Record
	{
		int number;
		double coefficientValue;
		
		public int Number
		{
			get { return number; }
			set { Set( ref number, value, "Number" ); }
		}

		public double Value
		{
			get { return coefficientValue; }
			set { Set( ref coefficientValue, value, "Value" ); }
		}

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<CoefficientTerm>(this);
        }
	}
}
