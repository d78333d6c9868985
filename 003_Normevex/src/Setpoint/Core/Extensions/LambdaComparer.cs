/*
 * Equality comparer for records that compares and hashes a value taken from each record by the
 * supplied delegate, so two records are equal when their extracted values are equal.
 */
using System;
using System.Collections.Generic;

namespace Setpoint.Core.Extensions
{
    public class LambdaComparer<T> : IEqualityComparer<T> where T : Normevex.Core.Model.Record
    {
        private readonly Func<T, object> compare;

        public LambdaComparer(Func<T, object> compare)
        {
            this.compare = compare;
        }

        public bool Equals(T x, T y)
        {
            return compare(x).Equals(compare(y));
        }

        public int GetHashCode(T obj)
        {
            return compare(obj).GetHashCode();
        }
    }
}
