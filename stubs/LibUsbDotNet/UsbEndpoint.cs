// Stand-in for the LibUsbDotNet library: only the members this project calls. Written from its callers.
using System;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>
    /// An open endpoint of a device. With no device attached none is ever opened.
    /// </summary>
    public abstract class UsbEndpointBase : IDisposable
    {
        public abstract bool Abort();

        public abstract bool Flush();

        public virtual void Dispose()
        {
        }
    }

    public abstract class UsbEndpointReader : UsbEndpointBase
    {
        public abstract ErrorCode Read(byte[] buffer, int timeout, out int transferLength);
    }

    public abstract class UsbEndpointWriter : UsbEndpointBase
    {
        public abstract ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength);
    }
}
