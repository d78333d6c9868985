using System;
using System.Windows;
using Normevex.Client.CMS.Modules;
using Normevex.Core.Client;
using Normevex.Core.Extensions;

namespace Normevex.Client
{
    public class App
    {
        [STAThread]
        public static void Main(params string[] args)
        {
            try
            {
                // Tries to bring an existing instance to the front; returns true if one was found.
                bool already_running = UI.BringToFront( string.Empty, "Tordator.Client.CMS", false );
                // If the program wasn't already running then forward the program to run normally,
                // otherwise we can't hand off work to another process so ignore.
                if ((already_running == false) || args.Length > 0)
                {
                    // Raises the pool minimum so many concurrent data requests start without the
                    // pool's slow thread ramp-up.
                    System.Threading.ThreadPool.SetMinThreads(32, 32);
                    CMSModule cms = new CMSModule() {Args = args, IsAlreadyRunning = already_running };
                    bool use_splash = true;
                    if (use_splash == true)
                    {
                        cms.Run();
                    }
                }
            }
            catch (Exception exception)
            {
                // Only a fatal exception exits here
                string message = "Application Crashed.  If problem persists please contact your Tordator Vibration service representative.  " + exception.Message;
                // The message box is shown before logging, so the user sees the error even if
                // logging fails.
                System.Windows.MessageBox.Show(message);
                exception.Log("Application Crashed");
            }

        }

        public App()
        {

        }
    }
}
