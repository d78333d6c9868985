using System;
using System.Threading.Tasks;

namespace Normevex.Core.Threading
{
    /// <summary>
    /// Runs work added under an id; work of an id can be removed, held back and let through again.
    /// </summary>
    public interface ISchedulerService
    {
        /// <summary>Adds work under an id, run as the scheduler's own ScheduleType says.</summary>
        void Add(Guid id, Action action);

        /// <summary>Adds an unstarted task under an id, run as the given ScheduleType says.</summary>
        void Add(Guid id, Task task, ScheduleType type);

        /// <summary>Drops the work still waiting under an id.</summary>
        void Remove(Guid id);

        /// <summary>Adds work under an id once the given delay in milliseconds has passed.</summary>
        void ContinueWith(Guid id, Action action, int delay);

        /// <summary>Holds back new work of an id; the task ends when the work of the id running now has ended.</summary>
        Task Disable(Guid id);

        /// <summary>Lets work of an id through again.</summary>
        void Enable(Guid id);
    }
}
