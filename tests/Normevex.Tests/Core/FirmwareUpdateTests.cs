using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Autofac;
using Normevex.Core.Client;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Firmware update through the device service to the simulator that DeviceModule wires. The
    /// simulator accepts the image and the commit but keeps reporting the module's old revision, so
    /// validation fails for a module that needed the update; a module already at the available
    /// revision is left alone and reported up to date.
    /// </summary>
    public class FirmwareUpdateTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-firmware-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer container;

        public FirmwareUpdateTests()
        {
            container = DeviceDiscoveryTests.BuildDeviceContainer(folder);
        }

        public void Dispose()
        {
            container.Dispose();
            Directory.Delete(folder, true);
        }

        private static ModuleInformation Module(int slot, string partNumber, int minor)
        {
            return new ModuleInformation { Id = Guid.NewGuid(), Number = slot, FirmwarePartNumber = partNumber, FirmwareMajorRevision = 2, FirmwareMinorRevision = minor };
        }

        [Fact]
        public void OutdatedModuleFailsValidationOnTheSimulatorAndUpToDateModuleIsReportedUpToDate()
        {
            var service = container.Resolve<IDeviceService>();
            var devices = container.ResolveKeyed<IStore>(Stores.InMemory);
            DeviceDiscoveryTests.WaitFor(() => devices.All(new Device()).FirstOrDefault(d => d.ConnectionType == ConnectionType.Simulator));
            var outdated = Module(3, "PH03FF", 4);
            var current = Module(4, "PH04FF", 5);
            Assert.True(service.ActivateSimulator(DeviceDiscoveryTests.WriteRackFile(folder, outdated, current)));

            var firmware = Path.Combine(folder, "firmware");
            Directory.CreateDirectory(firmware);
            File.WriteAllBytes(Path.Combine(firmware, "PH03FF.02.05.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(firmware, "PH04FF.02.05.bin"), new byte[] { 4, 5, 6 });

            // The device that discovery handed the service to.
            var selector = new Selector { ActiveDevice = container.ResolveNamed<Device>("simulatorDevice") };
            var updater = new FirmwareUpdater(selector, new FolderRevision(firmware), true) { StepRetries = 2, StepTimeout = 10 };
            var updates = new List<ModuleInformation> { outdated, current };
            var cancel = false;

            Assert.False(updater.Go(ref cancel, updates, UpgradeTypes.Firmware, new StepCounter()));

            Assert.Equal(new[] { current }, updates);
            Assert.Equal("FirmwareUpgradeFailed".Translate(), outdated.Error);
            Assert.Equal("Up to date", current.Error);
        }

        /// <summary>
        /// The firmware files of one folder, read with AvailableRevision's naming rules.
        /// </summary>
        private class FolderRevision : IAvailableRevision
        {
            private readonly string folder;

            public FolderRevision(string folder)
            {
                this.folder = folder;
            }

            public Tuple<string, string> GetAvailable(UpgradeTypes type, string partNumber)
            {
                GetAvailableUpgrades(type).TryGetValue(partNumber, out var available);
                return available;
            }

            public Dictionary<string, Tuple<string, string>> GetAvailableUpgrades(UpgradeTypes upgradeType)
            {
                return AvailableRevision.GetVersionedPaths(upgradeType, Directory.GetFiles(folder).Select(Path.GetFileName).ToList());
            }

            public Stream GetFile(string path)
            {
                return File.OpenRead(Path.Combine(folder, path));
            }
        }

        private class Selector : IDeviceSelector
        {
            public IDevice ActiveDevice { get; set; }
            public bool IsConnected { get; set; }
            public bool IsRemoteConnection => false;
            public ObservableCollection<Record> Items { get; } = new ObservableCollection<Record>();
            public event Action<Device> NewActiveDevice;
            public event Action ConnectionEstablished;
        }

        private class StepCounter : IProgress
        {
            public string Message { get; set; }
            public ICommand Cancel { get; set; }
            public int TotalSteps { get; set; }
            public ObservableCollection<Record> Items { get; set; }
            public float PercentOfStep { get; set; }
            public bool CompleteSuccess { get; set; }
            public bool CompleteFailure { get; set; }
            public void StepWeight(int weight) { }
            public void IncrementStep() { }
        }
    }
}
