// Stand-in for the LibUsbDotNet library: only the members this project calls. Written from its callers.
// No USB device is attached here, so the device list is always empty.
using System.Collections.Generic;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>
    /// An opened or openable USB device. None is ever found here, so no instance is handed out.
    /// </summary>
    public abstract class UsbDevice
    {
        private static readonly List<UsbEndpointBase> NoEndpoints = new List<UsbEndpointBase>();

        /// <summary>
        /// Every USB device known to the driver: always empty, as no device is attached.
        /// </summary>
        public static List<UsbRegistry> AllDevices
        {
            get { return new List<UsbRegistry>(); }
        }

        /// <summary>
        /// Text of the last driver error; empty, since no call reached a device.
        /// </summary>
        public static string LastErrorString
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Releases the driver; nothing is held here.
        /// </summary>
        public static void Exit()
        {
        }

        public abstract bool IsOpen { get; }

        public virtual ICollection<UsbEndpointBase> ActiveEndpoints
        {
            get { return NoEndpoints; }
        }

        public abstract bool Open();

        public abstract bool Close();

        public abstract UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID);

        public abstract UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID);
    }

    /// <summary>
    /// A device as listed by the driver, before it is opened.
    /// </summary>
    public abstract class UsbRegistry
    {
        public abstract int Vid { get; }

        public abstract int Pid { get; }

        public abstract string FullName { get; }

        public abstract UsbDevice Device { get; }
    }

    /// <summary>
    /// A whole device (not a single interface), whose configuration and interfaces can be chosen.
    /// </summary>
    public interface IUsbDevice
    {
        IList<UsbConfigInfo> Configs { get; }

        bool GetConfiguration(out byte config);

        bool SetConfiguration(byte config);

        bool ClaimInterface(int interfaceID);

        bool ReleaseInterface(int interfaceID);
    }
}
