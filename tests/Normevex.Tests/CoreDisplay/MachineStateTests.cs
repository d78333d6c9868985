using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.CoreDisplay.Extensions;
using Xunit;
using Record = Normevex.Core.Model.Record;
using StateMachine = Setpoint.Core.Domain.Machine;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Machine states: a measurement's machine carries state when a machine with the same asset
    /// and navigation path owns a generic simulated (state) channel; that machine's overall state
    /// is the measurement on its state channel.
    /// </summary>
    public class MachineStateTests
    {
        [Fact]
        public void MeasurementFindsItsStatefulMachineAndThatMachinesOverallState()
        {
            var stateful = new StateMachine { Id = Guid.NewGuid(), MachineAsset = "Compressor", CMSNavigationPath = "Plant/Compressor" };
            var sameMachine = new StateMachine { Id = Guid.NewGuid(), MachineAsset = "Compressor", CMSNavigationPath = "Plant/Compressor" };
            var pump = new StateMachine { Id = Guid.NewGuid(), MachineAsset = "Pump", CMSNavigationPath = "Plant/Pump" };
            var stateChannel = new Channel { Id = Guid.NewGuid(), TypeId = Channel.GenericSimulatedDataChannelType, MachineId = stateful.Id };
            var bearing = new Channel { Id = Guid.NewGuid(), MachineId = sameMachine.Id };
            var pumpBearing = new Channel { Id = Guid.NewGuid(), MachineId = pump.Id };
            var overallState = new Measurement { Id = Guid.NewGuid(), ChannelId = stateChannel.Id };
            var direct = new Measurement { Id = Guid.NewGuid(), ParentId = bearing.Id, ChannelId = bearing.Id };
            var pumpDirect = new Measurement { Id = Guid.NewGuid(), ParentId = pumpBearing.Id, ChannelId = pumpBearing.Id };
            var machine = new Machine { Id = stateful.Id };
            var records = new List<Record> { stateful, sameMachine, pump, stateChannel, bearing, pumpBearing, direct, pumpDirect, overallState, machine };

            Assert.Same(machine, ConfigurationHelper.GetStatefulMachine(direct, records));
            Assert.Same(overallState, ConfigurationHelper.GetOverallStateMeasurement(machine, records));
            Assert.Null(ConfigurationHelper.GetStatefulMachine(pumpDirect, records));
            Assert.Null(ConfigurationHelper.GetOverallStateMeasurement(new Machine { Id = pump.Id }, records));
            Assert.Null(ConfigurationHelper.GetStatefulMachine(null, records));
        }
    }
}
