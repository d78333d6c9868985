/*
 * Keeps an in-memory map of device records taken from a store and manages which single device is
 * active. Store events (added, deleted, new database), sets of ActiveDevice, config changes and
 * faults are each handed to one WorkQueue as tasks. Disconnect is public and also runs directly.
 * Making a device active disconnects the previous one, replaces its module information, has
 * Service retrieve its online data and then connects it. When no device is active, the first
 * device that is neither a simulator nor a viewer is chosen. Service is used for every non-viewer
 * activation, so it has to be set before such work runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core.CommunicationDevice
{
    public class DeviceStateMachine
    {        
        private Normevex.Core.Interfaces.IStore cache;
        /// <summary>
        /// This is either a clone made in SelectDefaultActiveDevice or the instance passed to the
        /// setter, not necessarily the object held in devices.
        /// </summary>
        private Device activeDevice;
        /// <summary>
        /// Devices from the store, keyed by Id. MakeDeviceActive refuses any device whose Id is not
        /// a key here.
        /// </summary>
        private Dictionary<Guid, Device> devices;
        public IDeviceService Service {get; set; }
        private IConnectable connected;
        private WorkQueue Queue { get; set; }

        /// <summary>
        /// Subscribes to the store's events before filling the map. The first load is queued in the
        /// same way as any later database switch.
        /// </summary>
        public DeviceStateMachine(Normevex.Core.Interfaces.IStore cache, IConnectable connected)
        {
            this.connected = connected;
            this.cache = cache;
            Queue = new WorkQueue("Work Queue");
            cache.Added += Added;
            cache.Deleted += Deleted;
            cache.NewDatabase += cache_NewDatabase;

            devices = new Dictionary<Guid, Device>();
            cache_NewDatabase();
        }

        /// <summary>
        /// Called once from the constructor and again on each NewDatabase event.
        /// </summary>
        void cache_NewDatabase()
        {
            // The old dictionary and active device belong to the previous database, so they are
            // cleared at the start of the queued reload.
            Queue.Add(new Task(()=> 
            {                
                // This disconnects through the connection directly, not through Disconnect, so no
                // store records are deleted for the old device.
                if (activeDevice.IsNotNull())
                    connected.Disconnect(activeDevice.Id);
                devices.Clear();
                activeDevice = null;
                var records = cache.All<Device>(new Device()).Select(r => r);
                if(records.Count() > 0)
                {
                    Log.AtDebug("Adding " + records.Count() + " records to state machine");
                    // Dictionary.Add throws on a duplicate Id, whereas Added overwrites by key.
                    records.Each(d => devices.Add(d.Id, d));
                    SelectDefaultActiveDevice(records);                    
                }               
            }), "Device Config Change", true);
        }

        public Device ActiveDevice
        {
            get
            {
                return activeDevice;
            }

            // The set is queued, so the getter can still return the previous device just after a
            // set.
            set
            {
                Queue.Add(new Task(() =>
                {
                    // Setting null while a device is active disconnects it and then picks a
                    // default device from the whole map.
                    if (value == null && activeDevice.IsNotNull())
                    {
                        Disconnect(activeDevice.Id);
                        SelectDefaultActiveDevice(devices.Values);
                    }
                    else
                        MakeDeviceActive(value);
                }));
            }
        }

        /// <summary>
        /// after runs in the finally block, so the caller is told when the work ends whether the
        /// refresh succeeded, was skipped or failed.
        /// </summary>
        public void ConfigChange(Device device, Action after)
        {
            Queue.Add(new Task(()=>
            {
                try
                {
                    // Comparing Ids skips the refresh when the active device changed between
                    // queuing and running.
                    if (activeDevice != null && device.Id == activeDevice.Id)
                    {
                        try
                        {
                            RetrieveManufacturingAndConfig();
                        }
                        catch(SequenceMismatchException m)
                        {
                            Log.AtInfo("config changed while updating, " + m.Message);
                        }
                        catch(Exception e)
                        {
                            e.Log("Device state machine failed config change");
                            Disconnect(activeDevice.Id);
                        }
                    }
                    else
                    {
                        Log.AtInfo("device no longer current while updating config");
                    }
                }                
                finally 
                {
                    after();
                }
            }));
        }

        /// <summary>
        /// Marks the active device Updating in the store, replaces its module information, asks
        /// Service for its online data and then marks it Connected. An exception part-way leaves
        /// the stored status at Updating for the caller to handle.
        /// </summary>
        private void RetrieveManufacturingAndConfig()
        {
            Log.AtWarning("Updating Manufacturing And Config::Start");
            this.activeDevice.Status = CommunicationStatus.Updating;
            cache.Update(this.activeDevice);

            GetManuFacuturingInfo(activeDevice);

            this.Service.Retrieve(activeDevice.Id, Interfaces.Stores.Online);

            this.activeDevice.Status = CommunicationStatus.Connected;
            cache.Update(this.activeDevice);
            Log.AtWarning("Updating Manufacturing And Config::End");            
        }

        /// <summary>
        /// The disconnect is queued rather than run on the caller's thread.
        /// </summary>
        public void Faulted(Guid deviceId)
        {
            Queue.Add(new Task(()=>
            {
                Disconnect(deviceId);
            }));
        }

        void Added(IEnumerable<Model.Record> records)
        {
            Queue.Add(new Task(()=>
            {
                // Only Device records are used. Other record types in the same batch are ignored.
                var denseRecords = records.Where(r =>  r is Device).Select(r => r as Device);
                if(denseRecords.Count() > 0)
                {
                    Log.AtDebug("Adding " + denseRecords.Count() + " records to state machine");
                    // Assigning through the indexer replaces an entry with the same Id instead of
                    // throwing.
                    denseRecords.Each(d => devices[d.Id] = d);
                    // Only the newly added devices are candidates, and nothing changes if a device
                    // is already active.
                    SelectDefaultActiveDevice(denseRecords);
                }
            }));
        }

        void Deleted(IEnumerable<Model.Record> records)
        {
            Queue.Add(new Task(()=>
            {
                Log.AtDebug("Deleting " + records.Count() + " records to state machine");
                foreach (var r in records)
                {
                    if (devices.ContainsKey(r.Id))
                    {
                        // Both the mapped instance and the deleted record are disposed before the
                        // entry is removed. Records whose Id is not in the map are skipped.
                        devices[r.Id].Dispose();
                        (r as Device).Dispose();
                        devices.Remove(r.Id);
                    }
                }
                // A replacement is picked only when no device is active, because deleting records
                // does not clear activeDevice here.
                SelectDefaultActiveDevice(devices.Values);
            }));
        }

        /// <summary>
        /// Returns unchanged while a device is active. Example: for devices in the order Simulator,
        /// Viewer, then two of any other type, the first of those two is chosen.
        /// </summary>
        private void SelectDefaultActiveDevice(IEnumerable<Device> devices)
        {
            if (this.activeDevice != null)
                return;

            var defaultDevice = devices.FirstOrDefault(d => d.ConnectionType != ConnectionType.Simulator && d.ConnectionType != ConnectionType.Viewer);
            if (defaultDevice == null)
                return;

            // A clone is activated, so status changes made while it is active go to the copy
            // rather than the object in devices.
            var clonedDevice = new Device();
            clonedDevice.UpdateProperties(defaultDevice);
            MakeDeviceActive(clonedDevice);
        }

        private void MakeDeviceActive(Device device)
        {
            try
            {
                if (activeDevice.IsNotNull())
                    Disconnect(activeDevice.Id);

                // The check is by Id, so a clone passes as long as its Id is mapped. The throw
                // lands in the catch below, which only logs, because the previous device was
                // already disconnected and cleared.
                if (!devices.ContainsKey(device.Id))
                    throw new InvalidOperationException("Cannot connect to unkown device");

                Log.AtInfo("Making Active Device " + device.Name);
                // activeDevice is set before connecting so that RetrieveManufacturingAndConfig and
                // the cleanup after a failure act on this device.
                activeDevice = device;

                // Viewer devices are only marked active in diagnostic mode. No information is
                // retrieved and no connection is opened.
                if(device.IsNotNull() && device.ConnectionType == ConnectionType.Viewer)
                {
                    device.IsActive = true;
                    device.Status = CommunicationStatus.DiagnosticMode;
                    this.cache.Update(device);
                }
                else if(device.IsNotNull())
                {
                    device.IsActive = true;
                    RetrieveManufacturingAndConfig();
                    this.connected.Connect(this.activeDevice.Id);
                }
            }
            catch(Exception e)
            {
                e.Log("Make Active Device Failed");
                if(this.activeDevice != null)
                    Disconnect(this.activeDevice.Id);
            }

        }

        /// <summary>
        /// Fetched module records get ParentId set to the device. Any ModuleInformation already in
        /// the device's branch is deleted before the new records are added and the device is
        /// updated.
        /// </summary>
        private void GetManuFacuturingInfo(Device d)
        {
            var modInformation = this.Service.GetStream(d.Id, Resource.ManufacturingInformation).ToObjects<Model.Record>();
            modInformation.Each(r => (r as ModuleInformation).ParentId = d.Id);

            var existingModuleInfo = from r in cache.RetrieveBranch(d) where r is ModuleInformation select r;
            if (existingModuleInfo.Count() > 0)
            {
                Log.AtWarning("Deleting existing module info");
                cache.DeleteMany(existingModuleInfo);
            }

            cache.AddMany(modInformation);
            cache.Update(d);
        }

        /// <summary>
        /// Public and not queued, so it runs on the caller's thread as well as from queued work.
        /// </summary>
        public void Disconnect(Guid id)
        {
            try
            {
                Log.AtWarning("Disconnecting From Device " + id);
                connected.Disconnect(id);
                // The device's module information is gathered first and is deleted whichever
                // branch below runs.
                var recordsToDelete = cache.All(new ModuleInformation()).Where(m => m.ParentId == id).Cast<Model.Record>().ToList();
                // Non-viewer devices are deleted from the store together with their modules.
                // Viewers stay stored, are reset to FoundDevice and inactive, and a reselection is
                // queued.
                if(devices.ContainsKey(id) && devices[id].ConnectionType != ConnectionType.Viewer)
                {
                    var d = devices[id];
                    recordsToDelete.Add(d);
                }
                else if (devices.ContainsKey(id))
                {
                    var d = devices[id];
                    d.Status = CommunicationStatus.FoundDevice;
                    d.IsActive = false;
                    cache.Update(d);
                    Log.AtInfo("Updating " + d.DisplayName);
                    // Queued because activeDevice is only cleared in the finally block. Called
                    // now, the selection would still see this device as active and return.
                    Queue.Add(new Task(()=> { SelectDefaultActiveDevice(devices.Values);}));
                }
                else if(activeDevice.IsNotNull() && id == activeDevice.Id)
                {
                    // A device that is active but no longer in the map is deleted through its
                    // active instance.
                    recordsToDelete.Add(activeDevice);
                }

                if(recordsToDelete.Count > 0)
                {
                    var logMessage = "";
                    foreach (var rc in recordsToDelete)
                        logMessage += rc.DisplayName + ", ";

                    Log.AtInfo("Deleting for disconnect: " + logMessage);
                    cache.DeleteMany(recordsToDelete);
                }
            }
            finally
            {
                // The active device is cleared even when a step above throws, but only when its Id
                // matches.
                if(activeDevice.IsNotNull() && activeDevice.Id == id)
                    activeDevice = null;
            }
        }
    }
}
