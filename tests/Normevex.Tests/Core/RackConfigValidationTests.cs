using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Normevex.Core.Client;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter;
using Setpoint.Core;
using Normevex.Core.Client.Helpers;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Rack config validation: the validation service runs the rack validator over the rack
    /// devices asked for and reports each rack's statuses to its registered client: a rack whose
    /// address is reached by nobody fails its connection check, an address that is not an IP
    /// address fails too, and devices other than racks are not counted. The remote sharing check
    /// runs over the service's Windows account manager.
    /// </summary>
    public class RackConfigValidationTests
    {
        private static AssetAttribute Setting(Guid device, string key, object value)
        {
            var attribute = new AssetAttribute { Id = Guid.NewGuid(), ParentId = (Guid<IAsset>)device, Key = key };
            attribute.SetValue(value);
            return attribute;
        }

        private static AdapterDeviceRecordView Device(DeviceType type, string address, int port)
        {
            var id = Guid.NewGuid();
            return new AdapterDeviceRecordView
            {
                Id = id,
                Device = new AdapterDevice { Id = id, DeviceTypeEnum = type },
                DeviceAttributes = new List<AssetAttribute>
                {
                    Setting(id, "DeviceIPAddress", address), Setting(id, "DevicePort", port), Setting(id, "IsRemoteDataSupported", true),
                    Setting(id, "AFActive", false), Setting(id, "XCFileActive", false), Setting(id, "PIAlias", "Rack"), Setting(id, "XCFileDatabaseName", "Rack"),
                },
            };
        }

        /// <summary>The result types have several names per value, so ToString may give any of them.</summary>
        private static string Result(ValidationResultType result)
        {
            return result == ValidationResultType.Pass ? "Pass" : result == ValidationResultType.Fail ? "Fail" : result == ValidationResultType.Warning ? "Warning" : "NA";
        }

        private static void ValidateRacks()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
            var port = (int)AppDomain.CurrentDomain.GetData("port");
            var events = new ServiceValidationEvents();
            var statuses = new List<string>();
            var done = new ManualResetEventSlim();
            events.ValidationChangedEvent += list => { lock (statuses) { statuses.AddRange(list.Select(s => s.ComponentName + "|" + Result(s.ValidationResult) + "|" + s.ValidationText)); } };
            events.ValidationCompletedEvent += done.Set;
            var rack = new RackConfigValidator();
            var service = new ServiceValidationService(() => events, new IValidate[] { rack, null }, null);
            service.Register();

            var count = service.ValidateSpecific(new List<string> { rack.Id }, new List<Record>
            {
                Device(DeviceType.Vc8000, "127.0.0.1", port), Device(DeviceType.Vc8000, "rack-7", port), Device(DeviceType.Export, "127.0.0.1", port),
            });

            var completed = done.Wait(TimeSpan.FromSeconds(60));
            Thread.Sleep(500);
            lock (statuses)
            {
                AppDomain.CurrentDomain.SetData("result", new[] { count.ToString(), completed.ToString() }.Concat(statuses.OrderBy(s => s)).ToArray());
            }
        }

        [Fact]
        public void RacksThatCannotBeReachedOrHaveNoIpAddressFailTheirChecks()
        {
            var result = (string[])WcfDomain.Run(ValidateRacks, ("port", WcfDomain.FreePort()));

            Assert.Equal(new[]
            {
                "3", "True",
                "ValidationRackConfigDeviceTypeNameVc8000 [127.0.0.1 Rack Rack]|Fail|ValidationRackConnected",
                "ValidationRackConfigDeviceTypeNameVc8000 [rack-7 Rack Rack]|Fail|InvalidIPAddress",
                "ValidationRackConfigDeviceTypeNameVc8000 [rack-7 Rack Rack]|Fail|ValidationRackConnected",
            }, result);
        }

        /// <summary>A rack that answers its configuration over the new interface.</summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private sealed class Rack : ISetpointRack
        {
            public int RackVersion => 1;
            public Stream GetEvents() => new MemoryStream();
            public Stream GetConfig() => new List<Record> { new SystemRecord { Id = Guid.NewGuid(), RackName = "Rack" } }.ToStream();
            public Snapshot GetSnapshot(SnapshotId sequenceId) => null;
            public void Register() { }
            public void HeartBeat() { }
        }

        private static void ValidateReachableRacks()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
            var port = (int)AppDomain.CurrentDomain.GetData("port");
            var host = new ServiceHost(new Rack());
            host.AddServiceEndpoint(typeof(ISetpointRack), new NetTcpBinding("tcpBinding"), $"net.tcp://127.0.0.1:{port}/SetpointRack");
            host.Open();
            try
            {
                var racks = Enumerable.Range(0, 3).Select(i => Device(DeviceType.Vc8000, "127.0.0.1", port)).ToList();
                racks[2]["PIAlias"] = racks[2]["XCFileDatabaseName"] = "Rack 3";
                var statuses = new List<ValidationStatus>();
                new RackConfigValidator().Validate(racks.Cast<Record>().ToList(), statuses.AddRange, new CancellationTokenSource());
                AppDomain.CurrentDomain.SetData("result", statuses.Where(s => s.ValidationText.StartsWith("ValidationRackDuplicateName")).Select(s => Result(s.ValidationResult)).ToArray());
            }
            finally
            {
                host.Abort();
            }
        }

        /// <summary>
        /// With AF and XC sharing off, names that two reachable racks share warn and the third
        /// rack's own names pass.
        /// </summary>
        [Fact]
        public void ReachableRacksWarnOfSharedNamesAndPassUniqueOnes()
        {
            var result = (string[])WcfDomain.Run(ValidateReachableRacks, ("port", WcfDomain.FreePort()));

            Assert.Equal(new[] { "Warning", "Warning", "Warning", "Warning", "Pass", "Pass" }, result);
        }

        /// <summary>
        /// The remote sharing check as the service registers it, over the Windows account manager:
        /// sharing on passes, and the remote-user group, which this machine does not have, warns.
        /// </summary>
        [Fact]
        public void RemoteSharingOnPassesAndAMissingRemoteUserGroupWarns()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
            var device = Device(DeviceType.Vc8000, "127.0.0.1", 8010);
            device.DeviceAttributes.Add(Setting(device.Id, "IsRemoteDataSharingEnabled", true));
            var statuses = new List<ValidationStatus>();

            new RemoteDestinationValidator(new WindowsSecurityPrincipalManager()).Validate(new List<Record> { device }, statuses.AddRange, new CancellationTokenSource());

            Assert.Equal(new[] { "Pass", "Warning" }, statuses.Select(s => Result(s.ValidationResult)));
        }
    }
}
