using System;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client
{
    /// <summary>
    /// Work that is restarted by Set: each Set runs the work action off the calling thread and
    /// restarts the idle wait; the idle action runs once the wait passes with no further Set.
    /// </summary>
    public interface IResetTask : IDisposable
    {
        /// <summary>
        /// False from a Set until its idle action starts.
        /// </summary>
        bool IsIdle { get; }

        void Set();
    }

    /// <summary>
    /// Makes reset tasks, so services can be given one through the container.
    /// </summary>
    public interface IResetTaskFactory
    {
        IResetTask Start(Action work, Action idle, int idleTime, bool singleShot = true);
    }

    public class ResetTaskFactory : IResetTaskFactory
    {
        public IResetTask Start(Action work, Action idle, int idleTime, bool singleShot = true)
        {
            return new ResetTask(work, idle, idleTime, singleShot);
        }
    }

    /// <summary>
    /// A burst of Set calls collapses into one run of the idle action, idleTime milliseconds after
    /// the last Set. With singleShot false the idle action also runs every idleTime while Sets
    /// keep coming, so a steady stream is handled in batches. The work action runs for every Set,
    /// one run at a time.
    /// </summary>
    public class ResetTask : IResetTask
    {
        public const int DefaultIdleTime = 500;

        readonly Action work;
        readonly Action idle;
        readonly int idleTime;
        readonly bool singleShot;
        readonly object sync = new object();
        readonly object workSync = new object();
        readonly object idleSync = new object();
        readonly Timer timer;
        DateTime burstStart;
        bool pending;
        bool disposed;

        public ResetTask(Action work, Action idle = null, int idleTime = DefaultIdleTime, bool singleShot = true)
        {
            this.work = work;
            this.idle = idle;
            this.idleTime = idleTime;
            this.singleShot = singleShot;
            timer = new Timer(OnIdle, null, Timeout.Infinite, Timeout.Infinite);
        }

        public bool IsIdle
        {
            get
            {
                lock (sync)
                {
                    return !pending;
                }
            }
        }

        public void Set()
        {
            lock (sync)
            {
                if (disposed)
                    return;

                if (!pending)
                {
                    pending = true;
                    burstStart = DateTime.UtcNow;
                }

                var due = idleTime;
                if (!singleShot)
                {
                    // The wait is not pushed past one idle time from the start of the burst.
                    var elapsed = (int)(DateTime.UtcNow - burstStart).TotalMilliseconds;
                    due = Math.Max(0, idleTime - elapsed);
                }
                timer.Change(due, Timeout.Infinite);
            }

            if (work.IsNotNull())
            {
                Task.Factory.StartNew(() => Run(work, workSync));
            }
        }

        void OnIdle(object state)
        {
            lock (sync)
            {
                if (disposed || !pending)
                    return;

                pending = false;
            }

            if (idle.IsNotNull())
            {
                Run(idle, idleSync);
            }
        }

        static void Run(Action action, object runSync)
        {
            lock (runSync)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    ex.Log("ResetTask action failed");
                }
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                pending = false;
                timer.Dispose();
            }
        }
    }
}
