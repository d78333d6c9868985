/*
 * Runs queued work one item at a time on a single long-running consumer started by the
 * constructor. Each entry holds an unstarted task, a label, the adding caller's file, member and
 * line, and a block-to-completion flag. The loop starts the task and waits up to
 * HangDetectionInterval, or BlockToCompletionInterval when the flag is set. A timeout logs an
 * error naming the adding caller and moves on without stopping the task, so a hung item no longer
 * holds up the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Core.Extensions;

namespace Normevex.Core
{
    public class WorkQueue : BlockingCollection<Tuple<Task,string,string,string,int, bool>>
    {
        public const int BlockToCompletionInterval = 100000;
        /// <summary>
        /// Defaults to 30000 ms; the constructor overrides it from the Config.HangDetectionInterval
        /// app setting, and a non-numeric value makes Convert.ToInt32 throw.
        /// </summary>
        public int HangDetectionInterval { get; } = 30000;

        string name = "";

        public WorkQueue(string name = "Work Queue")
        {
            this.name = name;
            var key = ConfigurationManager.AppSettings.AllKeys.FirstOrDefault(x => "Config.HangDetectionInterval".Equals(x));
            if (key != null && ConfigurationManager.AppSettings[key] != null)
            {
                HangDetectionInterval = Convert.ToInt32(ConfigurationManager.AppSettings[key]);
            }

            Task.Factory.StartNew(DeQueueingLoop, TaskCreationOptions.LongRunning);
        }

        public Task Add (Action work, string name = "", [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            var task = new Task( work );
            Add( new Tuple< Task, string, string, string, int, bool >( task, name, file, member, line, false ) );
            return task;
        }

        /// <summary>
        /// The task must not have been started yet, because the loop calls Start on it.
        /// </summary>
        public Task Add(Task task, string name = "", bool blockToCompletion = false, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Add( new Tuple< Task, string, string, string, int, bool >( task, name, file, member, line, blockToCompletion ) );
            return task;
        }

        void DeQueueingLoop()
        {
            Thread.CurrentThread.Name = name;
            foreach (var work in GetConsumingEnumerable())
            {
                try
                { 
                    work.Item1.Start();
                    var interval = work.Item6 ? BlockToCompletionInterval : HangDetectionInterval;
                    if ( !work.Item1.Wait( interval ) )
                    {
                        Log.AtError( "Abandoning Work in " + name + ", " + work.Item2 + " exceeded " + interval, "", "", work.Item3, work.Item4, work.Item5 );
                    }
                }
                catch (Exception ex)
                {
                    // Wait rethrows a faulted task's failure, so a failing item is logged here and
                    // the loop goes on to the next one.
                    ex.Log( "WorkQueue Work Failed for name = " + name );
                }
            }
        }
    }
}
