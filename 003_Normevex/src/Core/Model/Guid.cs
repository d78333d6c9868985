/*
 * Wraps a System.Guid in a readonly struct whose type parameter T appears only in its signature,
 * so identifiers for different kinds of thing become distinct types while sharing one value.
 * Construction, equality, hashing, ordering and formatting all delegate to the single RawGuid
 * property, so two instances with the same T and the same raw value behave identically everywhere.
 * Conversion to System.Guid is implicit, while going back needs an explicit cast, FromRaw or a
 * constructor, which keeps an untyped value from silently becoming a typed id.
 */
using System.Diagnostics;

namespace Normevex.Core.Model
{
    [System.Serializable]
    public readonly struct Guid<T> : System.IComparable<Guid<T>>, System.IComparable<System.Guid>, System.IEquatable<Guid<T>>, System.IEquatable<System.Guid>, IGuid, System.IComparable, System.IFormattable
    {
        public static readonly Guid<T> Empty = new Guid<T>(System.Guid.Empty);

        public Guid(System.Guid rawGuid)
        {
            RawGuid = rawGuid;
        }

        public Guid(string rawGuid)
        {
            // Parsing is done by System.Guid, so a malformed string raises FormatException and a
            // null one ArgumentNullException.
            RawGuid = new System.Guid(rawGuid);
        }

        public Guid(int a, short b, short c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k)
        {
            RawGuid = new System.Guid(a, b, c, d, e, f, g, h, i, j, k);
        }

        public System.Guid RawGuid { get; }

        [DebuggerStepThrough]
        public static Guid<T> NewGuid()
        {
            return new Guid<T>(System.Guid.NewGuid());
        }

        [DebuggerStepThrough]
        public int CompareTo(object obj)
        {
            // Accepts either a typed id with the same T or a raw System.Guid; a Guid with a
            // different type argument, or any other type, falls through to the ArgumentException.
            if (obj is Guid<T> typedGuid)
            {
                return CompareTo(typedGuid);
            }
            if (obj is System.Guid rawGuid)
            {
                return CompareTo(rawGuid);
            }
            throw new System.ArgumentException("Cannot compare '" + typeof(Guid<T>).Name + "' to object of type '" + obj.GetType().Name + "'", "obj");
        }

        public int CompareTo(Guid<T> other)
        {
            return RawGuid.CompareTo(other.RawGuid);
        }

        public int CompareTo(System.Guid other)
        {
            return RawGuid.CompareTo(other);
        }

        public override bool Equals(object obj)
        {
            // A boxed id with a different type argument matches neither pattern and yields false
            // even when the raw values are the same, while a boxed raw System.Guid is compared by
            // value.
            if (obj is Guid<T> typedGuid && Equals(typedGuid))
            {
                return true;
            }
            if (obj is System.Guid rawGuid)
            {
                return Equals(rawGuid);
            }
            return false;
        }

        public bool Equals(System.Guid other)
        {
            return RawGuid.Equals(other);
        }

        public bool Equals(Guid<T> other)
        {
            return InnerEquals(in other);
        }

        private bool InnerEquals(in Guid<T> other)
        {
            return RawGuid.Equals(other.RawGuid);
        }

        public override string ToString()
        {
            return RawGuid.ToString();
        }

        public override int GetHashCode()
        {
            return RawGuid.GetHashCode();
        }

        public string ToString(string format, System.IFormatProvider formatProvider)
        {
            return RawGuid.ToString(format, formatProvider);
        }

        [DebuggerStepThrough]
        public static Guid<T> FromRaw(System.Guid guid)
        {
            return new Guid<T>(guid);
        }

        /// <summary>
        /// Parameters are passed by readonly reference, which the readonly struct allows without
        /// defensive copies.
        /// </summary>
        public static bool operator ==(in Guid<T> id, in Guid<T> otherId)
        {
            return id.InnerEquals(in otherId);
        }

        public static bool operator !=(in Guid<T> id, in Guid<T> otherId)
        {
            return !id.InnerEquals(in otherId);
        }

        public static implicit operator System.Guid(in Guid<T> typedGuid)
        {
            return typedGuid.RawGuid;
        }

        public static explicit operator Guid<T>(System.Guid rawGuid)
        {
            return new Guid<T>(rawGuid);
        }

        public static bool operator <(in Guid<T> left, in Guid<T> right)
        {
            return left.CompareTo(right) < 0;
        }

        public static bool operator <=(in Guid<T> left, in Guid<T> right)
        {
            return left.CompareTo(right) <= 0;
        }

        public static bool operator >(in Guid<T> left, in Guid<T> right)
        {
            return left.CompareTo(right) > 0;
        }

        public static bool operator >=(in Guid<T> left, in Guid<T> right)
        {
            return left.CompareTo(right) >= 0;
        }
    }
}
