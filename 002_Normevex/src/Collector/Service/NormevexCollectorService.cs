/*
 * Runs the collector as a Windows service. On start it asks WMI which Win32_Service owns the
 * current process id to learn the name it was installed under, and falls back to ServiceName if
 * that lookup fails. It then builds a ServiceConfigModule for that name and runs it, while a
 * background task only polls and logs the service status. runningServiceName and serviceModule are
 * set in OnStart and read again by OnStop and OnShutdown, so those must follow a successful
 * OnStart.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Client.Modules;
using Normevex.Core;
using Normevex.Core.Extensions;
using System.Management;
using Normevex.Core.Service.Adapter;

namespace Collector.Service
{
    public partial class NormevexCollectorService : ServiceBase
    {
        private ServiceConfigModule serviceModule;
        private string runningServiceName = string.Empty;

        public NormevexCollectorService()
        {
            InitializeComponent();

            // CreateEventSource throws if the source is already registered, so it runs only the
            // first time.
            if (!EventLog.SourceExists("Tordator - PI Adapter"))
            {
                EventLog.CreateEventSource("Tordator - PI Adapter", "Application");
            }
            collectorEventLog.Source = "Tordator - PI Adapter";
            collectorEventLog.Log = "Application";
        }
        
        protected override void OnStart(string[] args)
        {
            try{
                int myProcessId = Process.GetCurrentProcess().Id;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_Service where ProcessId = " + 
                    myProcessId);
                var collection = searcher.Get();
                // First throws when no service has this process id, which sends control to the
                // catch below.
                runningServiceName = (string)collection.Cast<ManagementBaseObject>().First()["Name"];
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get running service name");
                // Where there is no Win32_Service (Mono's service host) the name it runs under is
                // the one the service was created with; an empty name is no service name.
                runningServiceName = ServiceName;
            }
            collectorEventLog.WriteEntry("Starting service: " + runningServiceName);
            // The looked-up name is passed in, so the module is bound to the installed service
            // name rather than the fixed ServiceName.
            serviceModule = new ServiceConfigModule(runningServiceName) { Args = args, UseServices = true };
            // The task neither delays nor gates RunAsync. It checks every 500 ms and ends only on
            // Running, so a StartPending, StartPending, Running sequence logs three warnings
            // inside the loop and one more after it.
            Task.Factory.StartNew(() =>
                {
                    // wait for running
                    var status = ServiceControllerStatus.Paused;
                    do
                    {
                        Thread.Sleep(500);
                        status = ServiceHelper.GetServiceStatus(runningServiceName);
                        Log.AtWarning("Service Status (" + runningServiceName + "): " + status);
                    }
                    while (status != ServiceControllerStatus.Running);
                    Log.AtWarning("Service Status (" + runningServiceName + "): " + status);
               
                });
            // OnStart keeps nothing this call returns and does not wait on it.
            serviceModule.RunAsync();
            
        }

        protected override void OnStop()
        {
            // serviceModule is assigned only in OnStart, so it is null here if OnStart never got
            // that far.
            serviceModule.Stop();
            collectorEventLog.WriteEntry("Stopping service: " + runningServiceName);
        }

        protected override void OnShutdown()
        {
            serviceModule.Stop();
            collectorEventLog.WriteEntry("Shutting down service: " + runningServiceName);
            // The module is stopped before the base shutdown handling runs.
            base.OnShutdown();
        }
    }
}
