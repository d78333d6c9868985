using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Normevex.Core.Client;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// String helpers: translation through the string table, building and checking text.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Prefix of the string table keys made from record names (see RemoveSpecialCharacters).
        /// </summary>
        public const string GeneratedKeyPrefix = "Gen_";

        #region Translation

        /// <summary>
        /// Looks the key up in StringTable.Table; a missing entry gives StringTable.DefaultValue.
        /// </summary>
        public static string Translate(this string key)
        {
            return StringTable.Get(key);
        }

        public static string Translate(this string key, CultureInfo culture)
        {
            return StringTable.Get(key, culture);
        }

        /// <summary>
        /// Reads a two-letter language code (any case) as one of the offered languages.
        /// </summary>
        public static bool TryParseLanguage(this string code, out Domain.Languages language)
        {
            return Enum.TryParse(code, true, out language) && Enum.IsDefined(typeof(Domain.Languages), language);
        }

        /// <summary>
        /// Translates a name that is not itself a key, such as a default record name: the key is
        /// the name reduced to letters, digits and dots behind "Gen_" ("1X Alert" is looked up as
        /// "Gen_1XAlert"). Without an entry the name comes back unchanged, or
        /// StringTable.DefaultValue when reportMissing is set.
        /// </summary>
        public static string TranslateGeneratedString(this string text, bool reportMissing = false)
        {
            return TranslateGeneratedString(text, CultureInfo.CurrentCulture, reportMissing);
        }

        public static string TranslateGeneratedString(this string text, CultureInfo culture, bool reportMissing = false)
        {
            if (text.IsNull())
            {
                return reportMissing ? StringTable.DefaultValue : text;
            }

            string translated;
            if (StringTable.TryGet(text.RemoveSpecialCharacters(GeneratedKeyPrefix), culture, out translated) && translated.IsNotNullOrEmpty())
            {
                return translated;
            }

            return reportMissing ? StringTable.DefaultValue : text;
        }

        /// <summary>
        /// Keeps letters, digits and dots of the text and puts the prefix in front.
        /// </summary>
        public static string RemoveSpecialCharacters(this string text, string prefix = "")
        {
            return prefix + new string(text.Where(c => char.IsLetterOrDigit(c) || c == '.').ToArray());
        }

        #endregion

        #region Checks

        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        public static bool IsNotNullOrEmpty(this string text)
        {
            return !string.IsNullOrEmpty(text);
        }

        /// <summary>
        /// Accepts the padded form the address boxes store ("192.168.  0.  1"): four dotted parts,
        /// each a number from 0 to 255 once the spaces are removed.
        /// </summary>
        public static bool IsValidIpAddress(this string ipAddress)
        {
            if (ipAddress.IsNullOrEmpty())
            {
                return false;
            }

            var parts = ipAddress.Replace(" ", string.Empty).Split('.');
            return parts.Length == 4 && parts.All(p => p.Length > 0 && p.All(char.IsDigit) && byte.TryParse(p, out _));
        }

        #endregion

        #region Building text

        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static string AppendAfter(this string text, string after)
        {
            return text + after;
        }

        public static string AppendBefore(this string text, string before)
        {
            return before + text;
        }

        public static string SpaceAfter(this string text)
        {
            return text + " ";
        }

        public static string SpaceBefore(this string text)
        {
            return " " + text;
        }

        /// <summary>
        /// Turns the padded form ("192.168.  0.  1", "010.000.000.001") into a plain dotted
        /// address ("192.168.0.1"). A part that is not a number throws a FormatException.
        /// </summary>
        public static string FormatIpAddress(this string ipAddress)
        {
            return string.Join(".", ipAddress.Split('.').Select(p => int.Parse(p.Trim(), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Unicode form KC, trimmed, with runs of white space made single spaces, so unit texts
        /// written with other code points or spacing compare equal.
        /// </summary>
        public static string FullNormalize(this string text)
        {
            if (text.IsNull())
            {
                return text;
            }

            var normalized = text.Normalize(NormalizationForm.FormKC).Trim();
            return string.Join(" ", normalized.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// The text between the first open character and the next close character after it, or
        /// an empty string when they are not both there.
        /// </summary>
        public static string GetEncompassedString(this string text, char open, char close)
        {
            var start = text.IndexOf(open);
            if (start < 0)
            {
                return string.Empty;
            }

            var end = text.IndexOf(close, start + 1);
            return end < 0 ? string.Empty : text.Substring(start + 1, end - start - 1);
        }

        public static string GetEncompasedString(this string text, char open, char close)
        {
            return GetEncompassedString(text, open, close);
        }

        /// <summary>
        /// Levenshtein distance: the number of single character inserts, deletes and changes that
        /// turn the text into the other.
        /// </summary>
        public static int StringDistance(this string text, string other)
        {
            var distances = new int[text.Length + 1, other.Length + 1];
            for (var i = 0; i <= text.Length; i++)
            {
                distances[i, 0] = i;
            }
            for (var j = 0; j <= other.Length; j++)
            {
                distances[0, j] = j;
            }

            for (var i = 1; i <= text.Length; i++)
            {
                for (var j = 1; j <= other.Length; j++)
                {
                    var cost = text[i - 1] == other[j - 1] ? 0 : 1;
                    distances[i, j] = Math.Min(Math.Min(distances[i - 1, j] + 1, distances[i, j - 1] + 1), distances[i - 1, j - 1] + cost);
                }
            }

            return distances[text.Length, other.Length];
        }

        #endregion

        #region Secure strings

        public static SecureString ConvertToSecureString(this string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        public static string ConvertToUnsecureString(this SecureString secure)
        {
            if (secure.IsNull())
            {
                return string.Empty;
            }

            var pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        #endregion
    }
}
