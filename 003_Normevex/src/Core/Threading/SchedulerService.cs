using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Normevex.Core.Extensions;

namespace Normevex.Core.Threading
{
    /// <summary>
    /// How a SchedulerService runs the work added to it.
    /// </summary>
    public enum ScheduleType
    {
        /// <summary>Each item runs at once on the thread pool.</summary>
        Default,
        /// <summary>Each item runs at once on the thread pool.</summary>
        Concurrent,
        /// <summary>Each item runs at once on the thread pool.</summary>
        Background,
        /// <summary>Items run one at a time in the order added.</summary>
        Queue,
        /// <summary>Items run one at a time in the order added.</summary>
        Serial,
        /// <summary>Items run one at a time in the order added.</summary>
        Sequential,
        /// <summary>One item runs at a time and only the latest item added meanwhile waits.</summary>
        Single,
        /// <summary>An item whose id already waits or runs is dropped.</summary>
        Drop,
        /// <summary>Only the first item added for an id runs.</summary>
        FirstTime,
        /// <summary>Items run on the dispatcher of the application.</summary>
        Ui,
    }

    /// <summary>
    /// Runs work added under an id in the way its ScheduleType says. Failures are logged.
    /// </summary>
    public class SchedulerService
    {
        readonly object sync = new object();
        readonly LinkedList<Tuple<Guid, Action>> waiting = new LinkedList<Tuple<Guid, Action>>();
        readonly HashSet<Guid> busy = new HashSet<Guid>();
        readonly HashSet<Guid> seen = new HashSet<Guid>();
        readonly Dispatcher dispatcher;
        bool running;

        public SchedulerService(Dispatcher dispatcher = null)
        {
            this.dispatcher = dispatcher;
        }

        public ScheduleType ScheduleType { get; set; } = ScheduleType.Queue;

        public void Add(Guid id, Action action)
        {
            switch (ScheduleType)
            {
                case ScheduleType.Default:
                case ScheduleType.Concurrent:
                case ScheduleType.Background:
                    Task.Factory.StartNew(() => Run(action));
                    return;
                case ScheduleType.Ui:
                    var uiDispatcher = dispatcher ?? Application.Current?.Dispatcher;
                    if (uiDispatcher.IsNull())
                    {
                        Run(action);
                    }
                    else
                    {
                        uiDispatcher.BeginInvoke(new Action(() => Run(action)));
                    }
                    return;
            }

            lock (sync)
            {
                switch (ScheduleType)
                {
                    case ScheduleType.Single:
                        waiting.Clear();
                        break;
                    case ScheduleType.Drop:
                        if (busy.Contains(id) || waiting.Any(w => w.Item1 == id))
                            return;
                        break;
                    case ScheduleType.FirstTime:
                        if (!seen.Add(id))
                            return;
                        break;
                }

                waiting.AddLast(Tuple.Create(id, action));
                if (running)
                    return;

                running = true;
            }

            Task.Factory.StartNew(RunWaiting);
        }

        void RunWaiting()
        {
            while (true)
            {
                Tuple<Guid, Action> next;
                lock (sync)
                {
                    if (waiting.Count == 0)
                    {
                        running = false;
                        return;
                    }

                    next = waiting.First.Value;
                    waiting.RemoveFirst();
                    busy.Add(next.Item1);
                }

                Run(next.Item2);

                lock (sync)
                {
                    busy.Remove(next.Item1);
                }
            }
        }

        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ex.Log("Scheduled work failed");
            }
        }
    }
}
