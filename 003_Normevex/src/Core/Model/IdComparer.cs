/*
 * Treats two records as equal when their Id values match, and hashes Id alone so that Equals and
 * GetHashCode agree; null arguments throw.
 */
using System.Collections.Generic;

namespace Normevex.Core.Model
{
    public class IdComparer : IEqualityComparer<Record>
    {
        public static readonly IdComparer Compare = new IdComparer();

        public bool Equals(Record x, Record y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(Record obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
