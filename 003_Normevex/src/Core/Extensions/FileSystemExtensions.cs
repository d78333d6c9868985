using System.IO;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Path helpers.
    /// </summary>
    public static class FileSystemExtensions
    {
        /// <summary>
        /// The folder holding the path, so "C:\a\b\c.exe" gives "C:\a\b" and again "C:\a".
        /// </summary>
        public static string UpOneDirectory(this string path)
        {
            return Path.GetDirectoryName(path);
        }
    }
}
