using System;
using System.Collections.Generic;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Interfaces
{
    /// <summary>
    /// Notifications that the jobs for some assets have changed.
    /// </summary>
    public interface IJobServiceEvents : IClientEvents
    {
        // jobs updated is used to signal changes, and the client can request via GetAllJobs or GetJobRanges
        event Action<IList<Guid>, EventArgs> JobsUpdatedEvent;
        /// <summary>
        /// Receivers call GetAllJobs or GetJobRanges again for the listed asset ids.
        /// </summary>
        void JobsUpdated(IList<Guid> assetIdList, EventArgs args);
    }
}
