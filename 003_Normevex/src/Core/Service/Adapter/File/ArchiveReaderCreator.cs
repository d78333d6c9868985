/*
 * Builds an ArchiveReader for a file name, optionally with a stream factory and id type.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Service.Adapter.File;
using Normevex.Core.Interfaces;
using System;

namespace Normevex.Core.Service.Adapter.File
{
    public class ArchiveReaderCreator : IArchiveReaderCreator
    {
        public IArchiveReader Create(string fileName)
        {
            // A null factory makes the reader open the file with its own read-only stream.
            return Create(fileName, null, string.Empty);
        }

        public IArchiveReader Create(string fileName, Func<string, System.IO.Stream> factoryMethod, string idType)
        {
            return new ArchiveReader(fileName, factoryMethod, idType);
        }
    }
}
