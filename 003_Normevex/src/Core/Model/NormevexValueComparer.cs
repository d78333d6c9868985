/*
 * Compares values by TimeValue and DataValue together.
 */
using System.Collections.Generic;
using Normevex.Core.Domain;

namespace Normevex.Core.Model
{
    public class NormevexValueComparer : IEqualityComparer<NormevexValue>
    {
        public static readonly NormevexValueComparer Compare = new NormevexValueComparer();

        public bool Equals(NormevexValue x, NormevexValue y)
        {
            return x.TimeValue == y.TimeValue && x.DataValue == y.DataValue;
        }

        public int GetHashCode(NormevexValue obj)
        {
            // The hash joins the two hash codes as text, so hashes 12 and 34 become "1234" before
            // that string is hashed.
            return (obj.TimeValue.GetHashCode().ToString() + obj.DataValue.GetHashCode().ToString()).GetHashCode();
        }
    }
}
