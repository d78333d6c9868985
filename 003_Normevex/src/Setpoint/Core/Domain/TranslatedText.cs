/*
 * Wraps a string as a value type that converts implicitly back to string, tests equality with
 * ordinal string comparison, and orders with current-culture comparison.
 */
using System;

namespace Setpoint.Core.Domain
{
    public readonly struct TranslatedText : IEquatable<TranslatedText>, IComparable<TranslatedText>
    {
        public string String { get; }

        public TranslatedText(string translatedText)
        {
            String = translatedText;
        }

        public static implicit operator string(TranslatedText translatedText)
        {
            return translatedText.String;
        }

        /// <summary>
        /// Only this direction needs a cast, so a plain string never turns into a TranslatedText
        /// unnoticed.
        /// </summary>
        public static explicit operator TranslatedText(string translatedText)
        {
            return new TranslatedText(translatedText);           
        }

        public override string ToString()
        {
            return String;
        }

        public bool Equals(TranslatedText other)
        {
            return String == other.String;
        }

        public override bool Equals(object obj)
        {
            if (obj is TranslatedText text) return Equals(text);
            else return false;
        }

        public override int GetHashCode()
        {
            // A default instance holds a null String, so it hashes to 0 instead of throwing.
            if (String == null) return 0;
            else return String.GetHashCode();
        }

        public int CompareTo(TranslatedText other)
        {
            // string.Compare puts null before any non-null value, so default instances sort first.
            return string.Compare(String, other.String, StringComparison.CurrentCulture);
        }
    }
}
