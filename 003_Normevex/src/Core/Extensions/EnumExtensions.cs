using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Flag arithmetic and names for enum values.
    /// </summary>
    public static class EnumExtensions
    {
        #region Flags

        /// <summary>
        /// True when every bit of flag is set in value.
        /// </summary>
        public static bool HasFlag<T>(T value, T flag) where T : struct, Enum
        {
            var bits = ToBits(flag);
            return (ToBits(value) & bits) == bits;
        }

        /// <summary>
        /// True when every bit of flag is set in a raw status word.
        /// </summary>
        public static bool HasFlag<T>(this uint value, T flag) where T : struct, Enum
        {
            var bits = ToBits(flag);
            return (value & bits) == bits;
        }

        /// <summary>
        /// True when every bit of a raw mask is set in a raw status word.
        /// </summary>
        public static bool HasFlag(this uint value, uint flag)
        {
            return (value & flag) == flag;
        }

        public static bool HasFlag<T>(this int value, T flag) where T : struct, Enum
        {
            return unchecked((uint)value).HasFlag(flag);
        }

        /// <summary>
        /// True when any of the flags is set in a raw status word.
        /// </summary>
        public static bool HasAnyFlag<T>(this uint value, params T[] flags) where T : struct, Enum
        {
            return flags.Any(flag => value.HasFlag(flag));
        }

        /// <summary>
        /// The flags of the list that are set in a raw status word, in list order.
        /// </summary>
        public static IList<T> GetMatchingFlags<T>(this uint value, IEnumerable<T> flags) where T : struct, Enum
        {
            return flags.Where(flag => value.HasFlag(flag)).ToList();
        }

        /// <summary>
        /// The raw status word with the bits of flag added.
        /// </summary>
        public static uint SetFlag<T>(this uint value, T flag) where T : struct, Enum
        {
            return value | (uint)ToBits(flag);
        }

        /// <summary>
        /// True when any of the flags is set in value.
        /// </summary>
        public static bool HasAnyFlag<T>(this T value, params T[] flags) where T : struct, Enum
        {
            return flags.Any(flag => HasFlag(value, flag));
        }

        /// <summary>
        /// The flags of the list that are set in value, in list order.
        /// </summary>
        public static IList<T> GetMatchingFlags<T>(this T value, IEnumerable<T> flags) where T : struct, Enum
        {
            return flags.Where(flag => HasFlag(value, flag)).ToList();
        }

        /// <summary>
        /// The value with the bits of flag added.
        /// </summary>
        public static T SetFlag<T>(this T value, T flag) where T : struct, Enum
        {
            return FromBits<T>(ToBits(value) | ToBits(flag));
        }

        /// <summary>
        /// The status word with the bits of flag added.
        /// </summary>
        public static int SetFlag<T>(this int value, T flag) where T : struct, Enum
        {
            return value | (int)ToBits(flag);
        }

        /// <summary>
        /// The status word with the bits of flag cleared.
        /// </summary>
        public static int RemoveFlag<T>(this int value, T flag) where T : struct, Enum
        {
            return value & ~(int)ToBits(flag);
        }

        /// <summary>
        /// The value with the bits of flag cleared.
        /// </summary>
        public static T RemoveFlag<T>(this T value, T flag) where T : struct, Enum
        {
            return FromBits<T>(ToBits(value) & ~ToBits(flag));
        }

        static ulong ToBits<T>(T value) where T : struct, Enum
        {
            return Enum.GetUnderlyingType(typeof(T)) == typeof(ulong)
                ? Convert.ToUInt64(value)
                : unchecked((ulong)Convert.ToInt64(value));
        }

        static T FromBits<T>(ulong bits) where T : struct, Enum
        {
            return (T)Enum.ToObject(typeof(T), bits);
        }

        #endregion

        #region Names

        /// <summary>
        /// The member name of the value (the string table key of its display text).
        /// </summary>
        public static string Name(this Enum value)
        {
            return value.ToString();
        }

        /// <summary>
        /// The member whose translated name or plain name is the text; the text is parsed as a
        /// member name otherwise (which throws for an unknown name).
        /// </summary>
        public static T ToEnum<T>(this string text) where T : struct, Enum
        {
            foreach (T member in Enum.GetValues(typeof(T)))
            {
                var name = member.ToString();
                if (name == text || name.Translate() == text)
                {
                    return member;
                }
            }
            return (T)Enum.Parse(typeof(T), text, true);
        }

        #endregion
    }
}
