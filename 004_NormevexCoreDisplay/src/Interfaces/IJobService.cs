/*
 * Declares job control for a client service: starting and stopping named jobs at given times, and
 * asking per element whether jobs exist and what their ranges are within a collection window.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IJobService : IClientService
    {
        bool CanManageJobs();

        bool StartJob(string jobName, DateTime startTime);
        bool StopJob(string jobName, DateTime endTime);

        bool HasJobs(Guid elementId);
        IList<Range<DateTime>> GetJobRanges(Guid elementId, Range<DateTime> collectionTimeRange);

        List<Tuple<Guid, DateTime, DateTime>> GetAllJobs();
    }
}
