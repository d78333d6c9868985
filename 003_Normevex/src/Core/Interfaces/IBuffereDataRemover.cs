/*
 * Clears stored data of one DataTranslator.CrashFileTypes kind and returns a bool result.
 */
using System.ServiceModel;
using Normevex.Core.Domain;
using Normevex.Core.Wcf;

namespace Normevex.Core.Interfaces
{
    public interface IBuffereDataRemover
    {
        bool ClearData( DataTranslator.CrashFileTypes fileType );

    }
}
