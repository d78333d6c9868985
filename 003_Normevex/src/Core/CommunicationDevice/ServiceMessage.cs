using System;
using System.Threading.Tasks;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// One streamed write sent to a device through the device service. The write runs in the
    /// background; progress reports for its message id are passed on, Wait blocks until the write
    /// ends (rethrowing its failure) and Cancel asks the service to stop it.
    /// </summary>
    public class ServiceMessage
    {
        private readonly IDeviceService service;
        private readonly IProgressEvents events;
        private readonly Guid deviceId;
        private readonly Task task;

        public event Action<float> Progress;

        public ServiceMessage(IDeviceService service, IProgressEvents events, Set message)
        {
            this.service = service;
            this.events = events;
            this.deviceId = message.DeviceId;
            MessageId = message.MessageId;

            if (events != null)
            {
                events.Progress += OnProgress;
            }

            task = Task.Factory.StartNew(() =>
            {
                using (message)
                {
                    service.SetStream(message);
                }
            });
        }

        public Guid MessageId { get; private set; }

        /// <summary>
        /// Blocks until the write has finished; a failure of the write is thrown here.
        /// </summary>
        public void Wait()
        {
            try
            {
                task.UnwrapWait();
            }
            finally
            {
                if (events != null)
                {
                    events.Progress -= OnProgress;
                }
            }
        }

        public void Cancel()
        {
            service.Cancel(deviceId, MessageId);
        }

        private void OnProgress(Guid id, float percent)
        {
            if (id == MessageId)
            {
                Progress?.Invoke(percent);
            }
        }
    }
}
