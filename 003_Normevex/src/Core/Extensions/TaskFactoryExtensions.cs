using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Ways of starting work off the calling thread.
    /// </summary>
    public static class TaskFactoryExtensions
    {
        /// <summary>
        /// One queue for all background tasks, so they run one at a time in the order queued.
        /// </summary>
        static readonly Lazy<WorkQueue> BackgroundQueue = new Lazy<WorkQueue>(() => new WorkQueue("Background Tasks"));

        /// <summary>
        /// Starts the action on the thread pool; an exception it throws is logged under the name,
        /// as nothing observes the task.
        /// </summary>
        public static Task StartAction(this TaskFactory factory, Action action, string name = "")
        {
            return factory.StartNew(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    ex.Log("StartAction failed " + name);
                }
            });
        }

        /// <summary>
        /// Starts the action on a thread of its own, for loops that run for the life of the
        /// program.
        /// </summary>
        public static Task StartLongRunning(this TaskFactory factory, Action action)
        {
            return factory.StartNew(action, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Queues the action behind the background tasks queued before it.
        /// </summary>
        public static Task QueueBackgroundTask(this TaskFactory factory, Action action, string name = "")
        {
            return BackgroundQueue.Value.Add(action, name);
        }

        /// <summary>
        /// Queues the action behind the background tasks queued before it, so service work such
        /// as store changes runs one at a time in the order it was asked for.
        /// </summary>
        public static Task StartService(this TaskFactory factory, Action action)
        {
            return factory.QueueBackgroundTask(action, "Service");
        }

        /// <summary>
        /// Queues the function as StartService queues an action; the task completes when it has
        /// run and its result is not kept.
        /// </summary>
        public static Task StartService<T>(this TaskFactory factory, Func<T> func)
        {
            return factory.QueueBackgroundTask(() => func(), "Service");
        }

        /// <summary>
        /// Once the task has run to completion, runs the action on the UI thread; a fault of the
        /// task is passed on to the returned task and the action does not run.
        /// </summary>
        public static Task UIUpdate(this Task task, Action action)
        {
            return task.ContinueWith(t =>
            {
                t.GetAwaiter().GetResult();
                Client.UI.Update(action);
            });
        }

        /// <summary>
        /// Runs the action when the task fails; the failure is logged.
        /// </summary>
        public static Task OnException(this Task task, Action action)
        {
            return task.ContinueWith(t =>
            {
                t.Exception.Log("Task failed");
                action();
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Waits for the task and throws the exception it failed with, rather than the
        /// AggregateException around it, so callers can tell the fault by its type.
        /// </summary>
        public static void UnwrapWait(this Task task)
        {
            try
            {
                task.Wait();
            }
            catch (AggregateException ex)
            {
                var inner = ex.Flatten().InnerException ?? ex;
                ExceptionDispatchInfo.Capture(inner).Throw();
            }
        }
    }
}
