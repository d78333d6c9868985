/*
 * Runs in one of two modes, chosen by whether command-line arguments are present. With arguments,
 * args[0] names a Windows service: the code starts that service if it is not running, waits for it
 * to leave StartPending, and then opens the configuration module for it. Without arguments, it
 * hands NormevexCollectorService to the Service Control Manager. Failures are logged. In setup
 * mode they are also shown in a message box, while the service path exits with code 1 instead.
 */
using System;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.Core.Client;
using Setpoint.Core;

namespace Collector.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main(params string[] args)
        {
            try
            {
                // Assigned before any Translate call, because the catch blocks below also build
                // their messages through Translate.
                StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
                // Mono's WCF looks a configured contract up by name with Type.GetType and then
                // through the types of every loaded assembly, which fails on this program's WPF
                // types where WPF is missing; the loaded assemblies answer the name here first.
                AppDomain.CurrentDomain.TypeResolve += (sender, e) => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetType(e.Name) != null);
                var delay = 100;
                var delayAfterServiceInstallOperation = 20000;
                // Every launch in either mode pauses for 100 ms before doing anything else.
                System.Threading.Thread.Sleep(delay);

                if(args.Length > 0)
                {

                    // When this returns true, nothing further runs: the service is neither started
                    // nor configured.
                    var canceled = args.Length > 0 && UI.BringToFront("NormevexCollectionSetupTitle".Translate(), "Setpoint.Collector.Service", false);

                    // The installer is built only to read the name back; ServiceName returns the
                    // value from args[0] unchanged, so an empty string stays empty.
                    var projInstaller = new ProjectInstaller(args[0]);
                    var serviceName = projInstaller.ServiceName;
                    if (!canceled)
                    {
                        try
                        {
                            var status = Normevex.Core.Service.Adapter.ServiceHelper.GetServiceStatus(serviceName);
                            if (System.ServiceProcess.ServiceControllerStatus.Running != status)
                            {
                                var errorMessage = new System.Text.StringBuilder();
                                // Takes the larger of twice the base delay and the post-install
                                // delay; with 100 and 20000 this compares 200 against 20000 and
                                // yields 20000.
                                var delayToUse = delay * 2 > delayAfterServiceInstallOperation ? delay * 2 : delayAfterServiceInstallOperation;
                                Normevex.Core.Service.Adapter.ServiceHelper.StartService(serviceName, delayToUse);
                                status = Normevex.Core.Service.Adapter.ServiceHelper.GetServiceStatus(serviceName);

                                // Polls once a second for as long as the status stays
                                // StartPending, logging each wait.
                                while(status == System.ServiceProcess.ServiceControllerStatus.StartPending)
                                {
                                    Log.AtInfo("Waiting for service to start: " + status);
                                    System.Threading.Thread.Sleep(1000);
                                    status = Normevex.Core.Service.Adapter.ServiceHelper.GetServiceStatus(serviceName);
                                }

                                // Any final state other than Running, such as Stopped or Paused,
                                // reports the state's enum name and returns without running setup.
                                if (System.ServiceProcess.ServiceControllerStatus.Running != status)
                                {
                                    errorMessage = new System.Text.StringBuilder();
                                    errorMessage.AppendLine(string.Format("ServiceDidNotStartError".Translate(), serviceName, Enum.GetName(typeof(System.ServiceProcess.ServiceControllerStatus), status)));
                                    errorMessage.AppendLine(string.Format("ServiceDidNotStartError2".Translate(), serviceName));
                                    errorMessage.AppendLine("ContactNormevexService".Translate());
                                    errorMessage.AppendLine();
                                    ShowMessage(errorMessage.ToString(), string.Format("ServiceFailToStart".Translate(), serviceName));
                                    return;
                                }
                            }
                            // Reached only when the service is running. The whole argument array
                            // is passed through, not just the name.
                            var setup = new Normevex.Client.Modules.ServiceConfigModule(serviceName){
                                Args = args,
                                UseServices = false
                            };

                            setup.Run();
                        }
                        catch(Exception e)
                        {
                            // This catch covers the status queries, the start attempt and the
                            // setup run. The exception's message is shown to the user, while the
                            // stack trace goes only to the log.
                            System.Text.StringBuilder errorMessage = new System.Text.StringBuilder();
                            errorMessage.AppendLine(string.Format("ServiceSetupError".Translate(), serviceName));
                            errorMessage.AppendLine(string.Format("ServiceDidNotStartError2".Translate(), serviceName));
                            errorMessage.AppendLine("ContactNormevexService".Translate());
                            errorMessage.AppendLine();
                            errorMessage.AppendLine(e.Message);
                            Log.AtError(errorMessage + " " + e.StackTrace);
                            ShowMessage(errorMessage.ToString(), string.Format("ServiceSetupException".Translate(), serviceName));
                        }
                    }
                }
                else
                {
                    try
                    {
                        System.ServiceProcess.ServiceBase[] ServicesToRun;
                        ServicesToRun = new System.ServiceProcess.ServiceBase[]
                        {
                            new NormevexCollectorService()
                        };
                        // Blocks until the service stops. This branch is the one taken when no
                        // arguments are given.
                        System.ServiceProcess.ServiceBase.Run(ServicesToRun);
                    }
                    catch (Exception e)
                    {

                        var message = "ApplicationCrash".Translate() + " " + "ContactNormevexService".Translate() + " " + e.Message;
                        Log.AtError(message + " " + e.StackTrace);
                        // No message box is shown here, only a log entry and exit code 1.
                        Environment.Exit(1);
                    }
                }
            }
            catch(Exception e)
            {
                // Catches failures outside the inner handlers, such as in BringToFront or the
                // installer constructor, and shows them with an empty caption.
                var message = "ApplicationCrash".Translate() + " " + "ContactNormevexService".Translate() + " " + e.Message;
                Log.AtError(message + " " + e.StackTrace);
                ShowMessage(message);
            }
        }

        /// <summary>
        /// Outside Main, which is compiled as a whole, so that the service (no window) also starts
        /// where WPF is missing.
        /// </summary>
        private static void ShowMessage(string message, string caption = "")
        {
            System.Windows.MessageBox.Show(message, caption);
        }
    }
}
