/*
 * Finds FTDI 232R USB chips, checks through WMI that each has a matching Windows driver entry, and
 * opens and configures the new ones. Each configured chip is wrapped in a handshaking protocol
 * that is kept only if it answers a slot-information request. FindDevicesFromHardware drives the
 * scan, CheckIfDriverIsInstalled is called for every 232R chip and caches the serial numbers it
 * matches, and IsAlive is the final probe. The class holds one FTDI object, and every accessor it
 * creates is given that same object. A chip whose serial number already names a protocol in the
 * supplied list is not opened again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using FTD2XX_NET;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Core.CommunicationDevice
{
    public class FTDDiscovery : IDiscoveryClient
    {
        /// <summary>
        /// Used as both the read and the write timeout, in milliseconds, for opened chips, and as
        /// the pause after each driver match.
        /// </summary>
        public const int MaxCommunicationTimeout = 5000;

        private FTDI usb = new FTDI();
        /// <summary>
        /// Serial numbers whose driver entry has already been matched; once a serial is here,
        /// CheckIfDriverIsInstalled returns true without querying WMI. Failed lookups are not
        /// stored, so they are retried on every scan.
        /// </summary>
        HashSet<string> known_ftd_serial_numbers = new HashSet<string>();

        public const int FTD_BaudRate = 910000;  // 1,000,000 did not work. the ftdi chip or the MUC is not reliable for 1Mbaud

        #region UsbDevicesListener

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns true when a Plug and Play entity made by FTDI has a DeviceID that starts,
        /// ignoring case, with the FTDIBUS prefix built from this serial number. For example, the
        /// first call for serial A1 queries WMI, finds a match, caches A1 and sleeps 5000 ms; the
        /// next call for A1 returns true at once.
        /// </summary>
        bool CheckIfDriverIsInstalled(FTDI.FT_DEVICE_INFO_NODE d)
        {

            bool check_driver = false;
            if (!known_ftd_serial_numbers.Contains(d.SerialNumber))
            {
                string search = "FTDIBUS\\VID_0403+PID_6001+" + d.SerialNumber.ToString();
                ManagementScope scope = new ManagementScope(@"\\localhost\root\CIMv2");
                scope.Connect();

                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_PNPEntity");

                EnumerationOptions eo = new EnumerationOptions();
                // With ReturnImmediately false, Get blocks until the whole result set has been
                // collected.
                eo.ReturnImmediately = false;

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, eo);
                ManagementObjectCollection devices = searcher.Get();
                foreach (ManagementObject device in devices)
                {
                    string manufacture = device["Manufacturer"] as string;
                    if (manufacture == "FTDI")
                    {
                        string deviceId = device["DeviceID"] as string;
                        if (deviceId != null && deviceId.ToLower().StartsWith(search.ToLower()))
                        {
                            check_driver = true;
                            Log.It(LogAt.Info, "Found matching VCP");
                            known_ftd_serial_numbers.Add(d.SerialNumber);
                            // The sleep sits inside the loop, so every matching entity adds a
                            // five-second pause before the scan goes on.
                            Thread.Sleep(FTDDiscovery.MaxCommunicationTimeout);
                        }
                    }
                }

                if (!check_driver)
                {
                    Log.It(LogAt.Info, "Failed to find matching VCP");
                }
            }
            else
            {
                check_driver = true;
            }
            return check_driver;
        }

        public List<IProtocol> FindDevicesFromHardware(List<IProtocol> protocols)
        {
            List<IProtocol> protocolsFound = new List<IProtocol>();

            uint numDevices = 0;
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            // A failed count is only logged; the zero check below is what ends the scan early.
            ftStatus = usb.GetNumberOfDevices(ref numDevices);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Log.AtDebug("No FTDI Devices Found");
            }
            if (numDevices == 0) { return new List<IProtocol>(); }

            // The array is sized from the count just read, and GetDeviceList fills it in place.
            FTDI.FT_DEVICE_INFO_NODE[] devices = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
            ftStatus = usb.GetDeviceList(devices);

            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                foreach (var d in devices)
                {
                    if (d.Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                    {
                        // An existing protocol is matched by its device name against the chip's
                        // serial number, which is the same name given to new devices below.
                        IProtocol protocol = (from p in protocols
                                              where p.Device.Name == d.SerialNumber
                                              select p).FirstOrDefault();

                        // This runs before the existing-protocol check, so a chip that already has
                        // a protocol still gets its serial cached.
                        bool check_driver = CheckIfDriverIsInstalled(d);

                        if (protocol.IsNull())
                        {
                            if (check_driver)
                            {
                                ftStatus = usb.OpenBySerialNumber(d.SerialNumber);
                                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                                {
                                    // Each setting must return FT_OK, or an
                                    // InvalidOperationException ends the whole scan. The line is
                                    // set to FTD_BaudRate, 8 data bits, 1 stop bit, no parity, an
                                    // RTS/CTS handshake and MaxCommunicationTimeout for reads and
                                    // writes.
                                    ftStatus = usb.SetBaudRate(FTD_BaudRate);
                                    PreconditionExtensions.Throws<InvalidOperationException>(!(ftStatus == FTDI.FT_STATUS.FT_OK), "baud rate not set");

                                    ftStatus = usb.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                                    PreconditionExtensions.Throws<InvalidOperationException>(!(ftStatus == FTDI.FT_STATUS.FT_OK), "Characteristics not set");

                                    ftStatus = usb.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0x11, 0x13);
                                    PreconditionExtensions.Throws<InvalidOperationException>(!(ftStatus == FTDI.FT_STATUS.FT_OK), "Flow Control Not Set");

                                    ftStatus = usb.SetTimeouts(MaxCommunicationTimeout, MaxCommunicationTimeout);
                                    PreconditionExtensions.Throws<InvalidOperationException>(!(ftStatus == FTDI.FT_STATUS.FT_OK), "Timeout Not set");

                                    // A fresh Guid is made on each discovery, so a chip found
                                    // again later gets a new Id even though its Name is the same
                                    // serial.
                                    var id = Guid.NewGuid();

                                    Device device = new Device()
                                    {
                                        Id = id,
                                        Name = d.SerialNumber,
                                        Status = CommunicationStatus.FoundDevice,
                                        ConnectionType = ConnectionType.Rack,
                                    };

                                    IProtocol ftdi = new HandShakingProtocol(new FTDIUsbAccessor(usb, UsbAccessor.BufferSize), device, HandShakingProtocol.DefaultPacketSize, HandShakingProtocol.MaximumTimeouts, HandShakingProtocol.MaximumRetries, false, HandShakingProtocol.LongTimeout, HandShakingProtocol.DefaultTimeout);
                                    // Only a chip that answers IsAlive is returned. Otherwise the
                                    // protocol is disposed, and because no protocol for that
                                    // serial exists, the chip is opened again on the next scan.
                                    if (IsAlive(ftdi))
                                    {
                                        protocolsFound.Add(ftdi);
                                    }
                                    else
                                    {
                                        ftdi.Dispose();
                                    }
                                }
                                else
                                {
                                    Log.AtDebug("Could not open Device");
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                Log.AtDebug("Could not list devices");
            }
            return protocolsFound;
        }

        /// <summary>
        /// Probes a Rack device by requesting SlotInformation; a null or empty reply is closed if
        /// present and reported as not alive. On success the first decoded object's slot number is
        /// copied onto the protocol's Device, and then the request is closed.
        /// </summary>
        public bool IsAlive(IProtocol protocol)
        {
            if (protocol.Device.ConnectionType != ConnectionType.Rack) { return false; }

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
        /// This discovery has no simulator: activation always reports false and deactivation does
        /// nothing.
        /// </summary>
        public bool ActivateSimulator(string filename)
        {
            return false;
        }

        public void DeactivateSimulator()
        {
            //Nothing to do as this does not implement simluator
        }
        #endregion
    }
}
