/*
 * Declares a buffer that takes its configuration as a Stream and accepts record lists through
 * BufferData. It writes them out through several Flush variants, each given the writers to use and
 * each returning a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Normevex.Core.Client;
using Normevex.Core.DataTranslator;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IBufferService
    {
        void SetConfig(Stream configStream);
        void BufferData(IList<Record> records, bool allowDuplicates = false, bool isSingleGrouping = false, bool includeIness = false);
        bool Flush(IList<IBufferedDataWriter> writers);
        bool Flush(Guid id, IList<IBufferedDataWriter> writers);
        bool Flush(DateTime maxTime, IList<IBufferedDataWriter> writers, Progress progressViewModel = null);
        bool FlushType(CrashFileTypes fileType, IList<IBufferedDataWriter> writers);
        bool FlushConfig(IList<IBufferedDataWriter> writers);
    }
}
