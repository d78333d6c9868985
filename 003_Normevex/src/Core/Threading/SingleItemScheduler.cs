using System.Threading.Tasks;

namespace Normevex.Core.Threading
{
    /// <summary>
    /// Runs the tasks handed to it one at a time, in the order they came.
    /// </summary>
    public class SingleItemScheduler : IScheduler
    {
        readonly object sync = new object();
        Task last = Task.CompletedTask;

        public void Enqueue(Task task)
        {
            lock (sync)
            {
                last = last.ContinueWith(previous => task.RunSynchronously());
            }
        }
    }
}
