/*
 * Wraps another exception under the fixed message "File Corruption"; FileName stays null until a
 * caller sets it.
 */
using System;

namespace Normevex.Core.Service
{
    [Serializable]
    public class FileCorruptionException : Exception
    {
        public FileCorruptionException(Exception innerException) : base("File Corruption", innerException)
        {
        }
        
        public string FileName { get; set; }
    }
}
