using System;
using System.Collections.Generic;
using System.Threading;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core;

namespace Normevex.CoreDisplay.Interfaces
{
    /// <summary>
    /// Exports time-series data for the root locations, over the requested times and time sources.
    /// </summary>
    public interface IDataExporter
    {
        /// <summary>
        /// Main method for client to start exporting; chooses which method to call depending on arguments
        /// </summary>
        bool Export(IList<Location> idRootList, ExportType exportType, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<float/*percentage*/, string/*information*/> progress, CancellationTokenSource cancellationToken);

        /// <summary>
        /// Actual data retrieval
        /// </summary>
        IList<TimeSeriesData> Get(CrashFileTypes fileType, IList<Location> idRootList, ExportType exportType, IList<ITimeService> timeSourceList);

        /// <summary>
        /// Counts the samples an export would produce, so the size can be known before Get or
        /// Export runs.
        /// </summary>
        int GetSampleCount(CrashFileTypes fileType, IList<Location> idRootList, IList<DateTime> timeList, ExportType exportType, IList<ITimeService> timeSourceList);
    }
}
