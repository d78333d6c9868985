/*
 * Discovers USB devices that carry UsbAccessor's vendor and product IDs through LibUsbDotNet. Each
 * one not already in the given protocol list is wrapped in a handshaking protocol over a
 * UsbAccessor and kept only if it answers a slot-information probe. Dispose shuts down the
 * LibUsbDotNet library as a whole rather than any one device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Core.CommunicationDevice
{
    public class LibUSBDiscovery : IDiscoveryClient
    {
        /// <summary>
        /// Configuration and interface numbers handed to every UsbAccessor this class creates.
        /// </summary>
        public const int usbConfig = 3;
        public const int usbInterface = 0;

        public void Dispose()
        {
            UsbDevice.Exit();
        }

        /// <summary>
        /// The same probe as the FTDI discovery but without its Rack check: a null or empty
        /// SlotInformation reply means not alive, otherwise the slot number is copied onto the
        /// Device.
        /// </summary>
        public bool IsAlive(IProtocol protocol)
        {
            var request = protocol.Get(Resource.SlotInformation);
            if (request.IsNull() || request.Length == 0)
            {
                Log.AtWarning("Module was not live. No body returned");
                if (!request.IsNull()) { request.Close(); }
                return false;
            }
            var information = request.ToObjects().First() as SlotInformation;
            protocol.Device.SlotNumber = information.SlotNumber;
            request.Close();
            return true;
        }

        /// <summary>
        /// The FTDI discovery returns false here, but asking this class for a simulator throws.
        /// </summary>
        public bool ActivateSimulator(string filename) { throw new NotSupportedException(); }

        public void DeactivateSimulator()
        {
            //Nothing to do as this does not implement simluator
        }

        public List<IProtocol> FindDevicesFromHardware(List<IProtocol> protocols)
        {
            List<IProtocol> protocolsFound = new List<IProtocol>();
            var usbdevices = UsbDevice.AllDevices.FindAll(registry => registry.Pid == UsbAccessor.PID && registry.Vid == UsbAccessor.VID);


            Log.AtDebug("###################################Found USB devices: " + usbdevices.Count);

            foreach (UsbRegistry registry in usbdevices)
            {

                // Devices are keyed by the registry's FullName, which also becomes the new
                // Device's Name below.
                IProtocol protocol = protocols.FirstOrDefault(p => p.Device.Name == registry.FullName);
                if (protocol == null)
                {
                    Log.AtDebug("Adding a device!!!!!!!!!!!!!!!!!!!!!!!!!!!");

                    var id = Guid.NewGuid();

                    Device device = new Device()
                    {
                        Id = id,
                        Name = registry.FullName,
                        Status = CommunicationStatus.FoundDevice,
                        ConnectionType = ConnectionType.Rack,
                    };


                    // Creating the UsbAccessor opens the device and starts its reader; if that
                    // throws, the exception leaves this method and devices later in the list are
                    // not examined. The literals 6000 and 4000 sit where the FTDI path passes
                    // LongTimeout and DefaultTimeout.
                    IProtocol libUsb = new HandShakingProtocol(new UsbAccessor(registry.Device, usbConfig, usbInterface), device, HandShakingProtocol.DefaultPacketSize, HandShakingProtocol.MaximumTimeouts, HandShakingProtocol.MaximumRetries, true, 6000, 4000);
                    if (IsAlive(libUsb))
                    {
                        protocolsFound.Add(libUsb);
                    }
                    else
                    {
                        Log.AtWarning("Lib USB Device was not alive");
                        libUsb.Dispose();
                    }
                }
            }
            return protocolsFound;
        }
    }
}
