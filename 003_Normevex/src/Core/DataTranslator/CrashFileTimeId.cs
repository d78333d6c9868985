/*
 * An immutable pair of integer times, base and interval, that compares by value. CreateMin and
 * CreateMax give the fixed pairs (0, 0) and (99999, 99999). Equality, the hash and both operators
 * all read the same two fields, so equal pairs hash alike and a null on either side is handled.
 */
using Normevex.Core.Interfaces;

namespace Normevex.Core.DataTranslator
{
    public sealed class CrashFileTimeId : IFileTimeId, System.IEquatable<CrashFileTimeId>
    {
        public int BaseTime { get; }

        public int IntervalTime { get; }

        public CrashFileTimeId(int baseTime, int intervalTime)
        {
            BaseTime = baseTime;
            IntervalTime = intervalTime;
        }

        public static CrashFileTimeId Create(int baseTime, int intervalTime)
        {
            return new CrashFileTimeId(baseTime, intervalTime);
        }

        public static CrashFileTimeId CreateMin()
        {
            return new CrashFileTimeId(0, 0);
        }

        public static CrashFileTimeId CreateMax()
        {
            return new CrashFileTimeId(99999, 99999);
        }

        public bool Equals(CrashFileTimeId other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return BaseTime == other.BaseTime && IntervalTime == other.IntervalTime;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            return obj is CrashFileTimeId && Equals((CrashFileTimeId) obj);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so the base is scaled by 397 before the
            // interval is mixed in; for (1, 2) this gives 397 ^ 2 = 399.
            return BaseTime * 397 ^ IntervalTime;
        }

        public static bool operator ==(CrashFileTimeId a, CrashFileTimeId b)
        {
            // When a is null, the result is true only if b is null as well.
            return a?.Equals(b) ?? ReferenceEquals(null, b);
        }

        public static bool operator !=(CrashFileTimeId a, CrashFileTimeId b)
        {
            return !(a == b);
        }
    }
}
