// Stand-in for the LibUsbDotNet library: only the members this project calls. Written from its callers.
using System.Collections.Generic;

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// Result of a transfer.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,
        IoTimedOut,
    }

    /// <summary>
    /// Endpoint addresses as the USB standard writes them (direction bit set for IN).
    /// </summary>
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
    }

    public enum WriteEndpointID : byte
    {
        Ep02 = 0x02,
    }

    /// <summary>
    /// One configuration of a device and the interfaces it offers.
    /// </summary>
    public class UsbConfigInfo
    {
        public UsbConfigInfo()
        {
            InterfaceInfoList = new List<UsbInterfaceInfo>();
        }

        public IList<UsbInterfaceInfo> InterfaceInfoList { get; private set; }
    }

    /// <summary>
    /// One interface of a configuration; callers only count them.
    /// </summary>
    public class UsbInterfaceInfo
    {
    }
}
