/*
 * Receives service callbacks for a device client. Registration is passed to the given service and
 * heartbeats do nothing. Each progress update is raised again as the Progress event from a new
 * task, so the callback returns without waiting for subscribers.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.Threading.Tasks;
using System.ServiceModel;

namespace Normevex.Core.CommunicationDevice
{
    [CallbackBehavior(ConcurrencyMode= ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults=true)]
    public class DeviceServiceEvents : IDeviceServiceEvents, IClientEvents, IProgressEvents
    {        
        public event Action<Guid, float> Progress;

        public void RegisterEvents(Interfaces.IService deviceService)
        {
            deviceService.Register();
        }

        public void HeartBeat()
        {
        }

        public void ProgressUpdate(Guid id, float percent)
        {
            Task.Factory.StartNew(()=> 
            {
                // The delegate is copied first, so a subscriber removed between the check and the
                // call cannot leave a null to invoke.
                Action<Guid, float> theProgress = this.Progress;
                if(theProgress.IsNotNull())
                    theProgress(id, percent);
            });
        }
    }
}
