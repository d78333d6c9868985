/*
 * Runs a set of registered actions over and over on one dedicated long-running task, waiting about
 * PollRate milliseconds before each pass, until PollerCancellationSource is cancelled. Loop and
 * EndLoop add and remove actions in a concurrent dictionary, so they can be called from other
 * threads while a pass is running. Start launches the loop only once, and the constructor that
 * takes an action registers it and starts right away. If one action throws, it is logged and the
 * pass goes on with the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Threading
{
    public class Poller : IPoller
    {
        protected readonly CancellationTokenSource PollerCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Keyed by the delegate itself, so adding an equal delegate twice keeps one entry and
        /// EndLoop removes it by equality.
        /// </summary>
        protected readonly ConcurrentDictionary<Action, Action> Actions;
        private readonly string description;
        /// <summary>
        /// Set by the first Start call so that later calls return without starting a second loop.
        /// </summary>
        private volatile bool started;

        public Poller(int pollRate, string description)
        {
            CompensateTime = false;
            PollRate = pollRate;
            this.description = description;
            Actions = new ConcurrentDictionary<Action, Action>();
        }

        public Poller(Action action, int pollRate, string description)
            : this(pollRate, description)
        {
            Loop(action);
            Start();
        }

        public bool CompensateTime { get; set; }
        public int PollRate { get; set; }

        public void Loop(Action action)
        {
            Actions.TryAdd(action, action);
        }

        public void EndLoop(Action action)
        {
            Action removed;
            Actions.TryRemove(action, out removed);
        }

        public void Start()
        {
            if (started)
                return;

            started = true;
            // This can be a long running thread, so we don't want to use the 
            // default thread pool.
            Task.Factory.StartNew(() =>
            {
                Thread.CurrentThread.Name = description;
                // Holds PollRate unless CompensateTime recalculates it after a pass.
                var sleepInterval = PollRate;
                while (!PollerCancellationSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        // Returns early once the token is cancelled, so shutdown does not wait out
                        // the full interval.
                        PollerCancellationSource.Token.WaitHandle.WaitOne(sleepInterval);
                        Log.Start(Thread.CurrentThread.Name);
                        
                        // Enumerating a ConcurrentDictionary does not throw if actions are added
                        // or removed during the pass.
                        foreach (var action in Actions)
                        {
                            if (PollerCancellationSource.Token.IsCancellationRequested)
                                break;

                            try
                            {
                                action.Value.Invoke();
                            }
                            catch (OperationCanceledException)
                            {
                                // Rethrown so that the outer handler ends the loop rather than
                                // logging and going on.
                                throw;
                            }
                            catch (Exception e)
                            {
                                Log.AtWarning(Environment.NewLine + Environment.NewLine + "POLLER::RUN ACTION FAILED DESCRIPTION: " 
                                    + description + Environment.NewLine + Environment.NewLine);
                                e.Log(description);
                            }
                        }

                        var elapsedMilliseconds = Log.Lap(Thread.CurrentThread.Name, "poller timing");
                        // For example, with PollRate 1000 a 300 ms pass gives a 700 ms wait, while
                        // a 950 ms or 1500 ms pass gives the 100 ms floor.
                        if (CompensateTime) 
                            sleepInterval = (int)Math.Max(PollRate - elapsedMilliseconds, 100);
                    }
                    catch (OperationCanceledException)
                    {
                        Log.AtWarning(Environment.NewLine + Environment.NewLine + "POLLER::OPERATIONCANCELEDEXCEPTION DESSCRIPTION: " + description + Environment.NewLine + Environment.NewLine); //Poller END loop
                        break;
                    }
                    catch (Exception e)
                    {
                        // Other failures in a pass are logged, and the loop keeps running.
                        e.Log(description);
                    }
                }
            }, PollerCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
            .ContinueWith(_ =>
            {
                // With no continuation options, this runs however the task ends, including when it
                // is cancelled before it starts.
                Log.AtWarning(Environment.NewLine + Environment.NewLine + "POLLER ENDED, TASK.STARTNEW DESCRIPTION: " + description);
            }
            );
        }

        public override string ToString()
        {
            return description;
        }
    }
}
