using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// This class tries to determine the active device among the list of devices defined in the client configuration file.
    /// Connect/Disconnect command will take affect the changes to the device.  The selected device will become active
    /// if it is detected in the list.
    ///
    /// This ViewModel also include Status of the Active Device
    /// </summary>
    public class DeviceSelector : ViewModel<Device>, IDeviceSelector
    {
        // This is the default Selector for all devices
        public static IDeviceSelector Selector { get; set; }

        public event Action ConnectionEstablished;

        private readonly IFactory<IDeviceService> deviceService;
        private readonly SecurityManager securityManager;
        private readonly IProgressEvents events;
        public ICommand Disconnect { get; set; }

        private IDevice activeDevice = null;
        /// <summary>
        /// The active device from the list of configured device in the
        /// client configuration.
        /// </summary>
        public IDevice ActiveDevice
        {
            get
            {
                return activeDevice;
            }
            set
            {
                if (activeDevice != value && value != null)
                {
                    // The service call runs off the calling thread, so the setter returns before
                    // the service learns of the new device; a null value or the same instance
                    // never reaches the service.
                    Task.Factory.StartAction(() => 
                    {
                        deviceService.Get().SetActiveDevice((Device)value);
                    });
                  

                }
                // The field is stored even when the value is null, so clearing the active device
                // is allowed without telling the service.
                Set<IDevice>(ref activeDevice, value);
                // IsRemoteConnection is computed from the active device and has no backing field,
                // so it must be raised by hand.
                Notify("IsRemoteConnection");
            }
        }

        private bool isEnabled = false;
        /// <summary>
        /// True if the list contains at least one element.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                Set(ref isEnabled, value);
            }
        }

        public event Action<Device> NewActiveDevice;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deviceService">ProxyClient wrapper object</param>
        public DeviceSelector(IFactory<IDeviceService> deviceService, IStore store, 
            IProgressEvents events, SecurityManager securityManager) 
            : base("DeviceSelector", store)
        {
            this.deviceService = deviceService;
            this.events = events;
            this.securityManager = securityManager;
            EnableUpdates = true;
            EnableDeletes = true;

            Disconnect = new DelegateCommand<string>(
                (s) => { return IsConnected; },
                (s) =>
                {

                    // This runs only while IsConnected holds, which means ActiveDevice is not null
                    // here.
                    UI.Update(() => { ActiveDevice.Service.ForceDisconnect(ActiveDevice.Id, false); });
                }
            );
        }

        /// <summary>
        /// Event listener. After the delete we need to look for
        /// active device.
        /// </summary>
        /// <param name="deletes">List of deleted device</param>
        protected override void OnDeleted(IEnumerable<Record> deletes)
        {
            base.OnDeleted(deletes);
            LookForActiveDevice();

        }

        /// <summary>
        /// Event handler triggered after the records have been loaded and added to the ViewModel.
        /// </summary>
        /// <param name="added">List of added devices</param>
        protected override void OnAdded(IEnumerable<Record> added)
        {
            base.OnAdded(added);
            IsEnabled = Items.Count > 0;
            LookForActiveDevice();
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            // Every loaded device gets the service factory before the search, so whichever one
            // becomes active can reach the service.
            Items.Each((Record r) =>
            {
                ((Device)r).Wrapper = deviceService;
            });
            // Subscribed only after the first load, so IsEnabled tracks later additions and
            // removals without waiting for a reload.
            Items.CollectionChanged += Items_CollectionChanged;
            IsEnabled = Items.Count > 0;
            LookForActiveDevice();
        }
        public bool IsConnected
        {
            get
            {
                // A null active device counts as disconnected, not as an error.
                return activeDevice.IsNotNull() && activeDevice.Status == CommunicationStatus.Connected;
            }
            set
            {

            }
        }

        public bool IsRemoteConnection
        {
            get
            {
                return activeDevice.IsNotNull() && activeDevice.ConnectionType == ConnectionType.Ethernet;
            }
            set
            {

            }
        }

        /// <summary>
        /// Event listener. In case that the list of Items goes empty.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            IsEnabled = Items.Count > 0;
        }

        protected override void OnUpdated(IEnumerable<Record> updates)
        {
            base.OnUpdated(updates);
            LookForActiveDevice();
        }
        /// <summary>
        /// This will look for an active device in this viewmodel. If no device is
        /// found, then sets activeDevice = null.
        /// When a different device becomes active, a copy of it is
        /// passed to the NewActiveDevice listeners.
        /// </summary>
        private void LookForActiveDevice()
        {
            // Only the first device flagged active is used; any other active flags are ignored.
            Device found = Items.OfType<Device>().FirstOrDefault(d => d.IsActive);

            if (found != null)
            {
                // Dependencies are attached on every search, because records arriving through
                // updates may lack them.
                found.Wrapper = deviceService;
                found.SecurityManager = securityManager;
                found.Events = events;
                // The previous device is captured before the dispatched assignment, so the change
                // test compares against the old value.
                var curr = activeDevice;
                UI.Update(() =>
                {
                    activeDevice = found;
                });
                // Listeners fire only when the device id changes; a status update on the same
                // device stays silent.
                if (curr == null || found.Id != curr.Id)
                {
                    // Listeners receive a separate Device filled from the found one, so changing
                    // it does not alter the item in the list.
                    var e = new Device();
                    e.UpdateProperties(found);
                    if (NewActiveDevice != null)
                        NewActiveDevice.Invoke(e);
                }
            }
            else
            {
                // Set directly on the field so the service is not called when nothing is active.
                activeDevice = null;
            }
            // Runs on every search, even when nothing changed, so the bindings and the command
            // state are refreshed each time.
            NotifyUI();
        }

        /// <summary>
        /// Notify UI after base on all listeners have updated.
        /// </summary>
        private void NotifyUI()
        {
            Normevex.Core.Client.UI.Update(() =>
            {
                if (ConnectionEstablished != null)
                    ConnectionEstablished();
                Notify("IsConnected");
                Notify("ActiveDevice");
                Notify("IsRemoteConnection");
                // Changed is invoked only when Disconnect is the command built in the constructor,
                // so a replacement ICommand is left alone.
                if (Disconnect is DelegateCommand<string>)
                    ((DelegateCommand<string>)Disconnect).Changed();
                    
            });
        }

    }
}
