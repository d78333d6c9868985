/*
 * Reboots the front panels of modules whose TypeId is ConfigurationRetrieve.SAM_TYPE_ID. Executing
 * the command runs Reboot on a background task and reports the outcome through the UI notifier.
 */
namespace Normevex.Core.Client
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using Core.Extensions;
    using Core.Client.Helpers;
    using Core.CommunicationDevice;
    using Core.Domain;
    using Core.Interfaces;

    public class RebootCommand : DelegateCommand<string>
    {
        public RebootCommand(Func<string, bool> canExecute)
            : base(canExecute, RebootCommandExecute)    {   }

        static void RebootCommandExecute(string reboot)
        {
            // Runs off the calling thread so the synchronous waits in Reboot do not block it; any
            // exception, including one from a device write, becomes the failure notice plus a log
            // entry.
            Task.Factory.StartNew(() =>
                                              {
                                                  try
                                                  {
                                                      Reboot(reboot);
                                                      UI.Notifier.Notify = "RebootCommandSucceeded".Translate();
                                                  }
                                                  catch (Exception error)
                                                  {
                                                      UI.Notifier.Notify = "RebootCommandFailed".Translate();
                                                      error.Log(error.Message);
                                                  }
                                              });
        }

        public static void Reboot(string reboot)
        {
            var sams = All.AllStores[Stores.InMemory].All(new ModuleInformation()).Where(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID);
            var oldestSamVersion = new Version(2, 1);
            foreach (var sam in sams)
            {
                var samVersion = new Version(sam.SystemMajorRevision, sam.SystemMinorRevision);
                // Version compares major and then minor as numbers, so 2.1, 2.10 and 3.0 qualify
                // while 2.0 and 1.9 are skipped.
                if (samVersion >= oldestSamVersion)
                {
                    // Writes an empty stream to the RebootFrontPanel resource for that module
                    // number and waits, so modules are addressed one after another and a failure
                    // stops the remaining ones.
                    DeviceSelector.Selector.ActiveDevice.SetStream(Resource.RebootFrontPanel, new MemoryStream(), sam.Number).Wait();
                }
            }
        }
    }
}
