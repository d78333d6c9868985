/*
 * Reads configuration records, and time series values for one crash file type and Guid.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IOnlineDataRetrieval
    {
        IList<Record> GetConfiguration();

        IList<TimeSeriesData> GetValue(DataTranslator.CrashFileTypes fileType, Guid id);

    }
}
