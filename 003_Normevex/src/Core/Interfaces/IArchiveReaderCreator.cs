using System;
using System.IO;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Opens archive readers, on a file name or on a stream factory.
    /// </summary>
    public interface IArchiveReaderCreator
    {
        IArchiveReader Create(string fileName);

        IArchiveReader Create(string fileName, Func<string, Stream> factoryMethod, string idType);
    }
}
