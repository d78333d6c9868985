/*
 * Equates records by a key that a delegate derives from each, so records with equal keys are equal
 * and share a hash code.
 */
using System;
using System.Collections.Generic;


namespace Normevex.Core
{
    public class LambdaComparer<T> : IEqualityComparer<T> where T:Model.Record
    {
        Func<T, object> compare;
        public LambdaComparer(Func<T, object> compare)
        {
            this.compare = compare;
        }

        public bool Equals(T x, T y)
        {
            // A null key for x throws here.
            return compare(x).Equals(compare(y));
        }

        public int GetHashCode(T obj)
        {
            return compare(obj).GetHashCode();
        }
    }
}
