using System;
using System.Collections.Generic;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Reads the records kept in one archive file.
    /// </summary>
    public interface IArchiveReader
    {
        bool IsInitialized { get; }

        Range<DateTime> FileContentRange { get; }

        IEnumerable<IList<Record>> GetRecords(IList<Guid> recordIds, DateTime startTime, DateTime endTime, bool getPrevAndNext = false);
    }
}
