using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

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
    public class SchedulerService : ISchedulerService, IClientService
    {
        readonly object sync = new object();
        readonly LinkedList<Tuple<Guid, Action>> waiting = new LinkedList<Tuple<Guid, Action>>();
        readonly Dictionary<Guid, int> busy = new Dictionary<Guid, int>();
        readonly HashSet<Guid> seen = new HashSet<Guid>();
        readonly HashSet<Guid> disabled = new HashSet<Guid>();
        readonly Dispatcher dispatcher;
        bool running;

        public SchedulerService(Dispatcher dispatcher = null)
        {
            this.dispatcher = dispatcher;
        }

        public ScheduleType ScheduleType { get; set; } = ScheduleType.Queue;

        /// <summary>
        /// Nothing to start: work runs as it is added.
        /// </summary>
        public void Start()
        {
        }

        public void Add(Guid id, Action action)
        {
            Add(id, action, ScheduleType);
        }

        public void Add(Guid id, Task task, ScheduleType type)
        {
            Add(id, () => task.RunSynchronously(), type);
        }

        public void Remove(Guid id)
        {
            lock (sync)
            {
                var node = waiting.First;
                while (node != null)
                {
                    var next = node.Next;
                    if (node.Value.Item1 == id)
                        waiting.Remove(node);
                    node = next;
                }

                seen.Remove(id);
            }
        }

        public void ContinueWith(Guid id, Action action, int delay)
        {
            Task.Delay(delay).ContinueWith(t => Add(id, action));
        }

        public Task Disable(Guid id)
        {
            lock (sync)
            {
                disabled.Add(id);
            }

            return Task.Factory.StartNew(() =>
            {
                lock (sync)
                {
                    while (busy.ContainsKey(id))
                        Monitor.Wait(sync);
                }
            }, TaskCreationOptions.LongRunning);
        }

        public void Enable(Guid id)
        {
            lock (sync)
            {
                disabled.Remove(id);
            }
        }

        void Add(Guid id, Action action, ScheduleType type)
        {
            lock (sync)
            {
                if (disabled.Contains(id))
                    return;
            }

            switch (type)
            {
                case ScheduleType.Default:
                case ScheduleType.Concurrent:
                case ScheduleType.Background:
                    Task.Factory.StartNew(() => Run(id, action));
                    return;
                case ScheduleType.Ui:
                    var uiDispatcher = dispatcher ?? ApplicationDispatcher();
                    if (uiDispatcher.IsNull())
                    {
                        Run(id, action);
                    }
                    else
                    {
                        uiDispatcher.BeginInvoke(new Action(() => Run(id, action)));
                    }
                    return;
            }

            lock (sync)
            {
                switch (type)
                {
                    case ScheduleType.Single:
                        waiting.Clear();
                        break;
                    case ScheduleType.Drop:
                        if (busy.ContainsKey(id) || waiting.Any(w => w.Item1 == id))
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

        /// <summary>
        /// The running application's dispatcher, looked up apart so that schedules other than Ui
        /// never load the WPF application type.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static Dispatcher ApplicationDispatcher()
        {
            return Application.Current?.Dispatcher;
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
                    if (disabled.Contains(next.Item1))
                        continue;
                }

                Run(next.Item1, next.Item2);
            }
        }

        void Run(Guid id, Action action)
        {
            lock (sync)
            {
                busy.TryGetValue(id, out var count);
                busy[id] = count + 1;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                ex.Log("Scheduled work failed");
            }
            finally
            {
                lock (sync)
                {
                    if (busy[id] == 1)
                        busy.Remove(id);
                    else
                        busy[id]--;
                    Monitor.PulseAll(sync);
                }
            }
        }
    }
}
