/*
 * Opens a transaction on a device service at construction and ends it on Dispose, so a using block
 * brackets the device calls made in between.
 */
using System;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;

namespace Normevex.Core.DeviceTransaction
{
    public class DeviceTransaction : IDisposable
    {
        private IDeviceService service;

        public DeviceTransaction(IDeviceService service)
        {
            this.service = service;
            service.BeginTransaction();
        }

        public bool IsDisposed 
        {
            get
            {
                return service == null;
            }
        }

        public void Dispose()
        {
            try
            {
                if (service != null) {
                    service.EndTransaction();
                    // Clearing the service makes repeated Dispose calls do nothing and IsDisposed
                    // true; if EndTransaction throws, the service stays set and the error is only
                    // logged.
                    service = null;
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to end transaction");
            }
        }
    }
}
