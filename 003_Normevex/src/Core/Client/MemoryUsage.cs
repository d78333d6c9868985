/*
 * Samples system and process performance counters on a fixed interval and writes the readings into
 * the shared Diagnostics store. Start records the start time and, inside a started action, builds
 * every counter, including one Private Bytes counter for each process running at that moment. It
 * then launches WatchMemory, which loops for the life of the process, sleeping between passes.
 * WatchMemory reads the counter fields Start filled, so it is launched only after initialisation
 * has run, even when initialisation threw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BKVibro.Common;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client
{
    public class MemoryUsage : Normevex.Core.Interfaces.IClientService
    {
        /// <summary>
        /// Milliseconds, as passed to Thread.Sleep; the first sample is also taken only after one
        /// full interval.
        /// </summary>
        private int logRate; // Time between logging of memory status
        private PerformanceCounter memory_counter;
        private PerformanceCounter kernelNonPagedMemoryCounter;
        private PerformanceCounter kernelPagedMemoryCounter;
        private PerformanceCounter cpu_counter;
        private PerformanceCounter privateBytesCounter;
        private PerformanceCounter virtualBytesCounter;
        private PerformanceCounter threadCounter;

        /// <summary>
        /// Name and Private Bytes counter for each process found during Start, never refreshed
        /// afterwards: processes launched later are not sampled, and two processes sharing a name
        /// give two entries reporting under one key.
        /// </summary>
        List<Tuple<string, PerformanceCounter>> all_processes = new List<Tuple<string, PerformanceCounter>>();

        string driveWhereWindowsIsInstalled = Path.GetPathRoot(Environment.SystemDirectory);

        public const string EmbeddedThreadCountPerformanceCounter = "Embedded Thread Count";
        public const string EmbeddedKernelMemoryTotalPerformanceCounter = "Embedded Kernel Memory Total in MB";
        private DateTime start;

        public MemoryUsage(int logRate)
        {
            this.logRate = logRate;
        }

        public void Start()
        {
            start = DateTime.UtcNow;
            // If a counter constructor throws, the fields after it stay null; the catch only logs,
            // and the watcher is started anyway.
            Task.Factory.StartAction(() =>
            {
                try
                {
                    memory_counter = new PerformanceCounter();
                    memory_counter.CategoryName = "Memory";
                    memory_counter.CounterName = "Available MBytes";

                    kernelNonPagedMemoryCounter = new PerformanceCounter();
                    kernelNonPagedMemoryCounter.CategoryName = "Memory";
                    kernelNonPagedMemoryCounter.CounterName = "Pool Nonpaged Bytes";

                    kernelPagedMemoryCounter = new PerformanceCounter();
                    kernelPagedMemoryCounter.CategoryName = "Memory";
                    kernelPagedMemoryCounter.CounterName = "Pool Paged Bytes";

                    cpu_counter = new PerformanceCounter();
                    cpu_counter.CategoryName = "Processor";
                    cpu_counter.CounterName = "% Processor Time";
                    cpu_counter.InstanceName = "_Total";

                    privateBytesCounter = new PerformanceCounter("Process", "Private Bytes", Process.GetCurrentProcess().ProcessName);
                    virtualBytesCounter = new PerformanceCounter("Process", "Virtual Bytes", Process.GetCurrentProcess().ProcessName);
                    threadCounter = new PerformanceCounter("Process", "Thread Count", Process.GetCurrentProcess().ProcessName);

                    // Start counters for all processes
                    foreach (var p in Process.GetProcesses())
                    {
                        // Each process has its own try, so one process that can't be opened is
                        // skipped without aborting the rest of initialisation.
                        try
                        {
                            all_processes.Add(Tuple.Create(p.ProcessName, new PerformanceCounter("Process", "Private Bytes", p.ProcessName)));
                        }
                        catch (Exception)
                        {
                            // Do nothing
                        }                        
                    }
                }
                catch (Exception e)
                {
                    string message = $"Please ensure user {Environment.UserName} running this process belongs to group Performance Monitor Users";
                    e.Log($"Failed to initialize performance counters. {message}");
                }

                // Outside the try so sampling starts even after a failure; reads of counters left
                // null then throw inside WatchMemory's own catch on each pass.
                Task.Factory.StartLongRunning(WatchMemory);
            }, "");
        }


        private void WatchMemory()
        {
            while (true)
            {
                Thread.Sleep(logRate);

                try
                {
                    // "% Processor Time" is a rate counter, so the first NextValue reads 0 before
                    // a second sample exists, and that 0 enters the min/max/average.
                    Diagnostics.AppendMinMaxAverage(DiagnosticsDataType.EmbeddedCPU.Name(), cpu_counter.NextValue(), false);
                    // Uptime in days since Start, e.g. 36 hours gives 1.5.
                    Diagnostics.Set(DiagnosticsDataType.EmbeddedUpTime.Name(), (DateTime.UtcNow - start).TotalDays);

                    // free memory in MB
                    float freeMemory = memory_counter.NextValue();
                    // "Available MBytes" is already in megabytes, so unlike the byte counters
                    // below it is stored unscaled.
                    Diagnostics.Set(DiagnosticsDataType.EmbeddedFreeMemory.Name(), freeMemory);

                    // allocated private memory in MB
                    float privateBytes = privateBytesCounter.NextValue() / 1024 / 1024;
                    // Scaled on the line above by dividing by 1024 twice, e.g. 52,428,800 bytes
                    // gives 50 MB.
                    Diagnostics.Set(DiagnosticsDataType.EmbeddedPrivateBytes.Name(), privateBytes);

                    // Send diagnostic about private bytes of all processes
                    foreach (var pr in all_processes)
                    {
                        // A failed read for one process only skips its own entry; the other
                        // processes and the readings after this loop still run.
                        try
                        {
                            var pr_private_bytes = pr.Item2.NextValue() / 1024 / 1024;
                            Diagnostics.Set($"Proc: {pr.Item1} (p.b.)", pr_private_bytes);
                        }
                        catch (Exception)
                        {
                            // Do nothing
                        }
                    }

                    // virtual memory in MB
                    float virtualBytes = virtualBytesCounter.NextValue() / 1024 / 1024;
                    Diagnostics.Set(DiagnosticsDataType.EmbeddedVirtualBytes.Name(), virtualBytes);
                    Diagnostics.Set(EmbeddedThreadCountPerformanceCounter, (threadCounter.NextValue()));

                    // kernel memory in MB
                    float kernelNonPagedMemory = kernelNonPagedMemoryCounter.NextValue() / 1024 / 1024;
                    float kernelPagedMemory = kernelPagedMemoryCounter.NextValue() / 1024 / 1024;
                    float totalKernelMemory = kernelPagedMemory + kernelNonPagedMemory;

                    Diagnostics.Set(EmbeddedKernelMemoryTotalPerformanceCounter, totalKernelMemory);
                }
                catch (Exception e)
                {
                    // An exception from any other reading skips the rest of this pass, while
                    // values already set in the pass stay; the next pass follows the usual sleep.
                    e.Log("Memory Usage Failed");
                }
            }
        }

    }
}
