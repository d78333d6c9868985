/*
 * Declares bulk file reads, either by crash file type, Guid and UTC window or by subdirectory and
 * file name, each list paired with a count.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.DataTranslator;
using Setpoint.Core.Service;

namespace Normevex.Core.Interfaces
{
    public interface IBulkFileDataRetrieval
    {
        IEnumerable<CMSFileContent> GetFiles(CrashFileTypes fileType, Guid id, DateTime startTimeUtc, DateTime endTimeUtc);
        int GetBulkFileCount(CrashFileTypes fileType, Guid id, DateTime startTimeUtc, DateTime endTimeUtc);
        IEnumerable<string> GetFileList(string subDirectory);
        int GetBulkFileListCount(string subDirectory);
        CMSFileContent GetFile(string fileName);
    }
}
