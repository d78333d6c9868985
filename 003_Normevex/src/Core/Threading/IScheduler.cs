using System.Threading.Tasks;

namespace Normevex.Core.Threading
{
    /// <summary>
    /// Starts unstarted tasks handed to it, when it decides.
    /// </summary>
    public interface IScheduler
    {
        void Enqueue(Task task);
    }
}
