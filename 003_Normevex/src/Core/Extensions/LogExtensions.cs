using System.Runtime.CompilerServices;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Writes a built message to the log at the level named, e.g. "text".AtError().
    /// </summary>
    public static class LogExtensions
    {
        public static void AtDebug(this string message, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log.AtDebug(message, string.Empty, null, file, member, line);
        }

        public static void AtInfo(this string message, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log.AtInfo(message, string.Empty, file, member, line);
        }

        public static void AtWarning(this string message, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log.AtWarning(message, string.Empty, file, member, line);
        }

        public static void AtError(this string message, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log.AtError(message, string.Empty, string.Empty, file, member, line);
        }
    }
}
