/*
 * Two USB access kinds with fixed values 0 and 1; DeviceModule defaults to LibUsb.
 */
namespace Normevex.Core.CommunicationDevice
{
    public enum UsbTypes
    {
        FTD = 0,
        LibUsb = 1
    }
}
