/*
 * Runs a background discovery loop that keeps a table of device links, keyed by device Id, in line
 * with the contents of a device store. Start keeps the device service and starts a task that waits
 * two seconds and then hands ManageDevices to the poller. Each pass first runs CleanUp, which
 * reconciles the store and the links. It then does nothing more if a Rack device is active, checks
 * each link if a simulator is active, and asks the clients to search hardware only while no Rack
 * link is held. Get and Has read the same table under the shared lock, and simulator control goes
 * to the first SimulatorDiscovery client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.CommunicationDevice {
    /// <summary>
    /// Responsible for managing communication links to remote devices
    /// </summary>
    public class UsbDeviceDiscovery : IDiscovery {

        /// <summary>
        /// Guards communicationLinks between the poller's pass and callers of Get, Has and
        /// AddNewDevices.
        /// </summary>
        private object _lock = new object();
        private Dictionary<Guid, IProtocol> communicationLinks;
        private IStore deviceStore;
        private IDeviceService service;

        private IPoller poller;
        private IEnumerable<IDiscoveryClient> clients;

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbDeviceDiscovery"/> class.
        /// </summary>
        /// <param name="store">The device store.</param>
        /// <param name="poller">The poller running the discovery loop.</param>
        /// <param name="clients">The discovery clients.</param>
        public UsbDeviceDiscovery(IStore store, IPoller poller, IEnumerable<IDiscoveryClient> clients) {
            deviceStore = store;
            this.poller = poller;
            communicationLinks = new Dictionary<Guid, IProtocol>();

            this.clients = clients;
        }

        /// <summary>
        /// IDiscovery interface – Start discovery loop
        /// </summary>
        public void Start(IDeviceService service) {

            this.service = service;

            // Start returns at once; service is assigned first, so the loop can pass it on to
            // devices it adds.
            Task.Factory.StartAction(() => {
                // Delayed to let MAC to finish awaking, sleeping and getting MAC address
                Thread.Sleep(2000);
                poller.Loop(ManageDevices);
                }
            );
        }

        /// <summary>
        /// IDiscovery interface – Activate Simulator
        /// </summary>
        public bool ActivateSimulator(string filename) {
            // Only the first SimulatorDiscovery in the client list is used; with none, it logs an
            // error and returns false.
            SimulatorDiscovery sim_discovery = clients.OfType<SimulatorDiscovery>().FirstOrDefault();
            if (sim_discovery == null) {
                Log.AtError("Client list contains no SimulatorDiscovery instance");
                return false;
            }

            return sim_discovery.ActivateSimulator(filename);
        }

        /// <summary>
        /// IDiscovery interface – Deactivate Simulator
        /// </summary>
        public void DeactivateSimulator() {

            SimulatorDiscovery sim_discovery = clients.OfType<SimulatorDiscovery>().FirstOrDefault();
            if (sim_discovery == null) {
                Log.AtError("Client list contains no SimulatorDiscovery instance");
                return;
            }

            sim_discovery.DeactivateSimulator();
        }

        #region Private Methods

        /// <summary>
        /// Manage Linkages to remote devices, Adding and removing linkages to various devices based on which are
        /// Physically Connected.
        /// </summary>
        private void ManageDevices() {
            try {

                IEnumerable<Device> current_devices = CleanUp();
                Device active = ActiveDevice(current_devices);

                // When the active device is a Rack, this pass neither pings links nor searches for
                // hardware.
                if (ActiveRealDeviceExists(active)) {
                    return;
                }

                // The IsAlive results are discarded; the calls only keep each link exercised while
                // the simulator is the active device.
                if (active != null && active.ConnectionType == ConnectionType.Simulator) {
                    Log.AtDebug("Keeping USB alive while simulator runs");
                    communicationLinks.Values.Each(proto => IsAlive(proto));
                }

                // A Rack link in the table blocks rediscovery, while simulator or viewer links do
                // not.
                if (!RealDevicesExist()) {
                    AddNewDevices();
                }
            } catch (Exception e) {
                e.Log("Failed to discover devices");
            }
        }

        public bool IsAlive(IProtocol protocol) {

            // Returns true as soon as one client reports the protocol alive, and false for an
            // empty client list.
            return clients.Any(c => c.IsAlive(protocol));
        }

        private IEnumerable<Device> CleanUp() {
            IEnumerable<Device> current_devices = deviceStore.All(new Device());
            List<Guid> keys_to_remove = new List<Guid>();

            // always have a viewer
            if(!current_devices.Any(d => d.ConnectionType == ConnectionType.Viewer)) {
                Device viewer = new Device {
                    Id = Guid.NewGuid(), 
                    Name="Diagnostic Viewer", 
                    ConnectionType = ConnectionType.Viewer,
                    Status = CommunicationStatus.DiagnosticMode
                };

                deviceStore.Add(viewer);
            }

            lock(_lock) {
                // devices without a usb link ?
                foreach(var key in communicationLinks.Keys.Where(key => current_devices.Any(r => r.Id == key).Not())) {
                    if (communicationLinks[key].Device.ConnectionType != ConnectionType.Simulator) {
                        Log.AtWarning("Removing device from discovery: " + communicationLinks[key].Device.Name 
                                                     + "and device count is " + current_devices.Count());
                        communicationLinks[key].Dispose();
                        keys_to_remove.Add(key);
                    } else {
                        deviceStore.Add(communicationLinks[key].Device);
                    }
                }

                // Removal waits until the loop has ended, because removing entries while
                // enumerating Keys would break that enumeration.
                keys_to_remove.Each(deviceId => communicationLinks.Remove(deviceId));
            }

            return current_devices;
        }

        private bool ActiveRealDeviceExists(Device active) {
            // Only the Rack connection type counts as a real device.
            return active != null && active.ConnectionType == ConnectionType.Rack;
        }
        private bool RealDevicesExist() {
            return communicationLinks.Values.Any(proto => proto.Device.ConnectionType == ConnectionType.Rack);
        }

        private void AddNewDevices() {
            List<IProtocol> found_protos = new List<IProtocol>();

            List<IProtocol> protocols = null;
            lock(_lock) {
                // The links are copied under the lock so the clients can work on the copy while
                // the lock is released during the hardware search.
                protocols = communicationLinks.Values.ToList();
            }

            foreach(IDiscoveryClient client in clients) {
                found_protos.Append(client.FindDevicesFromHardware(protocols));
            }

            lock (_lock) {
                if (found_protos.Count > 0) {
                    foreach (IProtocol p in found_protos) {
                        // The indexer overwrites an existing link with the same device Id, where
                        // Add would throw.
                        communicationLinks[p.Device.Id] = p;
                    }
                    List<Device> devices = found_protos.Select(p => p.Device).ToList();
                    foreach(Device device in devices) {
                        device.Service = service;
                    }

                    Log.AtWarning(String.Format("Added {0} USB Devices", devices.Count));
                    deviceStore.AddMany(devices);
                }
            }
        }

        private Device ActiveDevice(IEnumerable<Device> devices) {
            // Returns the first device marked active in the store's order, or null when none is.
            return devices.FirstOrDefault(RSInProcess => RSInProcess.IsActive);
        }
        #endregion


        /// <summary>
        /// ComLink accessor
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public IProtocol Get(Guid deviceId) {
            lock(_lock) {
                // The indexer throws KeyNotFoundException for an unknown Id, so callers can check
                // Has first.
                return communicationLinks[deviceId];
            }
        }

        public bool Has(Guid deviceId) {
            lock(_lock) {
                // The answer reflects the table only at the moment of the call, since the poller
                // can add or remove links once the lock is released.
                return communicationLinks.ContainsKey(deviceId);
            }
        }

    }
}
