/*
 * Declares one call that clears data for a crash file type and returns a bool.
 */
using Normevex.Core.DataTranslator;

namespace Normevex.Core.Interfaces
{
    public interface IBufferedDataRemover
    {
        bool ClearData(CrashFileTypes fileType);
    }
}
