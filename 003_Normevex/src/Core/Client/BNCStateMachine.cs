/*
 * Keeps the device's BNC output lines in step with user assignments of channels to BNCOne, BNCTwo
 * and BNCThree. SetAssignment and UnSetAssignment edit a channel-to-(line, slot) map under a lock,
 * and SetActiveBNCs, fed by a data subscription, records which lines each channel is reported as
 * driving. On each poller pass ProcessCommands rebuilds a queue from both maps. The queue holds
 * disables for reported pairs that are no longer assigned, then enables for assignments not yet
 * reported, and the commands are sent one at a time as ControlCommand streams. Because the queue
 * is rebuilt every pass, a command repeats until the reported state matches it.
 */
using Normevex.Core.Domain;
using System;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Normevex.Core.Model;

namespace Normevex.Core.Client
{
    public class BNCStateMachine : IClientService, IBNCStateMachine
    {
        public static int CommandProcessingInterval = 50;

        /// <summary>
        /// Set by SetAssignment so that a running ProcessCommands stops after its current send, and
        /// the next pass rebuilds from the new assignments.
        /// </summary>
        private bool newUserAssignments;

        private Func<IDevice> deviceFactory;

        private IPoller dataPoller;

        private IActiveDisplayConfig displayConfiguration;

        /// <summary>
        /// Channel id to (line, slot); SetAssignment keeps at most one channel per line, and
        /// bncAssignedLock guards every access.
        /// </summary>
        private Dictionary<Guid, Tuple<DataStatusTwo, int>> bncUserAssignments = new Dictionary<Guid, Tuple<DataStatusTwo, int>>();

        /// <summary>
        /// Channel id to the BNC lines the data reports it driving; SetActiveBNCs replaces it whole
        /// rather than editing it.
        /// </summary>
        private Dictionary<Guid, List<DataStatusTwo>> activeBNCs = new Dictionary<Guid, List<DataStatusTwo>>();

        private static Guid defaultGuid = Guid.Empty;

        private object bncAssignedLock = new object();

        public BNCStateMachine(IPoller dataPoller, IActiveDisplayConfig displayConfiguration, IDataService data, Func<IDevice> deviceFactory)
        {
            this.deviceFactory = deviceFactory;

            this.dataPoller = dataPoller;

            this.displayConfiguration = displayConfiguration;

            // Subscribes only when a data service is given, using Guid.Empty as the key.
            data.IsNotNull().If(() => data.Subscribe(SetActiveBNCs, defaultGuid));
        }

        public BNCStateMachine()
        {
        }

        public void Start()
        {
            // Registers ProcessCommands as the loop body before the poller starts.
            dataPoller.Loop(ProcessCommands);
            dataPoller.Start();
        }

        [SuppressMessage("Setpoint.Rules.Custom", "ParamtersOnNewline")]
        public void UnSetAssignment(Guid channelId)
        {
            lock (bncAssignedLock)
            {
                ("UnSetAssignment: ".AppendAfter(channelId.ToString())).AtDebug();

                bncUserAssignments.Remove(channelId);
            }
        }

        [SuppressMessage("Setpoint.Rules.Custom", "ParamtersOnNewline")]
        public void SetAssignment(Guid channelId, int slot, DataStatusTwo bncLine)
        {
            lock (bncAssignedLock)
            {
                ("SetAssignment: ".AppendAfter(channelId.ToString())).AtDebug();

                // Overwrites any earlier line for this channel, then evicts other channels on the
                // same line. For example, with A on BNCOne, setting B to BNCOne leaves only B, and
                // the next pass disables A's line if A is still reported driving it.
                bncUserAssignments[channelId] = new Tuple<DataStatusTwo, int>(bncLine, slot);

                //dont let there be more than one assignment for a line
                //so clear user settings for channels that are being rejected
                foreach (var chId in bncUserAssignments.Keys.ToList())
                {
                    if (bncUserAssignments[chId].Item1 == bncLine && chId != channelId)
                    {
                        bncUserAssignments.Remove(chId);
                    }
                }
            }
            newUserAssignments = true;
        }

        private void ProcessCommands()
        {
            var commandQueue = BuildCommandQueue();

            //dequeue so that those accessing the queue from UI thread dont block
            while (commandQueue.Count.Equals(0).Not())
            {
                var command = commandQueue.Dequeue();

                try
                {
                    // A device is taken from the factory for each command, and Wait blocks this
                    // poller thread until the SetStream task completes, so commands go out one at
                    // a time in queue order with their slot.
                    deviceFactory.IsNotNull().If(() => deviceFactory.Invoke()
                    .SetStream(
                        Resource.ControlCommand,
                        new List<Record>() { command.Item1 }.ToStream(),
                        command.Item2).Wait());

                    // Checked after the send, so the command just sent is not logged and the rest
                    // of this queue is dropped.
                    if (newUserAssignments)
                    {
                        //if user has changed any assignments, restart the process
                        break;
                    }

                    LogCommand(command);
                }
                catch (Exception e)
                {
                    ("Exception sending ControlCommand in BNCStateMachine: ".AppendAfter(Environment.NewLine).AppendAfter(command.PrettyPrint()).AppendAfter(Environment.NewLine).AppendAfter(command.Item1.PrettyPrint()).AppendAfter(Environment.NewLine).AppendAfter(e.PrettyPrint())).AtError();
                }
            }

            // Cleared after the loop, whether the queue drained or the loop broke.
            newUserAssignments = false;
        }

        private Queue<Tuple<ControlCommand, int>> BuildCommandQueue()
        {
            var retVal = new Queue<Tuple<ControlCommand, int>>();

            lock (bncAssignedLock)
            {
                // Disables are queued before enables, so a line is released by its old channel
                // before a new channel is switched on for it.
                foreach (var controlCmd in GetBNCDisableCommands())
                {
                    retVal.Enqueue(controlCmd);
                }

                foreach (var channelId in bncUserAssignments.Keys)
                {
                    // Enables only assignments the data does not yet show; a channel already
                    // driving its line gets no command.
                    if (!ChannelIsDrivingBNC(channelId, bncUserAssignments[channelId].Item1))
                    {
                        ("Activating BNC for channel: ".AppendAfter(channelId.ToString())).AtDebug();

                        var newCommand = new ControlCommand();

                        newCommand.StatusTwo = newCommand.StatusTwo.SetFlag(bncUserAssignments[channelId].Item1);
                        newCommand.Id = channelId;
                        newCommand.Enabled = true;

                        retVal.Enqueue(new Tuple<ControlCommand, int>(newCommand, bncUserAssignments[channelId].Item2));
                    }
                }
            }
                
            return retVal;
        }

        /// <summary>
        /// Called with bncAssignedLock held. Example: channel A reported on BNCOne and BNCTwo but
        /// assigned BNCTwo yields one disable, for BNCOne, sent to A's module slot.
        /// </summary>
        private Queue<Tuple<ControlCommand, int>> GetBNCDisableCommands()
        {
            var retVal = new Queue<Tuple<ControlCommand, int>>();

            foreach (var channelId in activeBNCs.Keys)
            {
                foreach (var bncLine in activeBNCs[channelId])
                {
                    // This checks the channel and the line as a pair, so a channel stays enabled
                    // only if it is assigned this line.
                    if (!ChannelAssignedAndLineAssignedMatchDriving(channelId, bncLine))
                    {
                        var newCommand = new ControlCommand();

                        newCommand.StatusTwo = newCommand.StatusTwo.SetFlag(bncLine);
                        newCommand.Id = channelId;
                        newCommand.Enabled = false;

                        retVal.Enqueue(new Tuple<ControlCommand, int>(newCommand, GetChannelSlot(channelId)));
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Checks if there is a channel that is being driven by the indicated bnc that is not assigned
        /// is there a current channel driving the indicated BNC line, AND is it assigned
        /// </summary>
        private bool ChannelAssignedAndLineAssignedMatchDriving(Guid bncDrivingChannelId, DataStatusTwo bncDrivingLine)
        {
            var foundBNCDrivingChannelId = false;

            var foundBNCDrivingLine = false;

            foreach (var channelId in bncUserAssignments.Keys.ToList())
            {
                if (bncDrivingChannelId == channelId)
                {
                    foundBNCDrivingChannelId = true;
                    break;
                }
            }

            if (foundBNCDrivingChannelId)
            {
                foreach (var channelId in bncUserAssignments.Keys.ToList())
                {
                    var channelBNCLine = bncUserAssignments[channelId].Item1;
                    if (channelId == bncDrivingChannelId && channelBNCLine == bncDrivingLine)
                    {
                        foundBNCDrivingLine = true;
                        break;
                    }
                }
            }

            // False unless the channel is assigned this line.
            if (foundBNCDrivingChannelId.Not() || foundBNCDrivingLine.Not())
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private void SetActiveBNCs(IEnumerable<Data> data)
        {
            var activeBNCsLocal = new Dictionary<Guid, List<DataStatusTwo>>();

            foreach (var datum in data)
            {
                // GetMatchingFlags is given only the three BNC flags to match against StatusTwo; a
                // channel reported in several data gets one merged list without duplicates.
                var bncActivatedFlags = datum.StatusTwo.GetMatchingFlags(new[] { DataStatusTwo.BNCOne, DataStatusTwo.BNCTwo, DataStatusTwo.BNCThree });
                bncActivatedFlags.Each(flag =>
                    {
                        if (activeBNCsLocal.ContainsKey(datum.Id))
                        {
                            if (activeBNCsLocal[datum.Id].Contains(flag).Not())
                            {
                                activeBNCsLocal[datum.Id].Add(flag);
                            }
                        }
                        else
                        {
                            activeBNCsLocal.Add(datum.Id, new List<DataStatusTwo> { flag });
                        }
                    });
            }

            // Swapped in whole; empty data leaves it empty, so the next pass issues no disables
            // and re-enables every assignment.
            activeBNCs = activeBNCsLocal;
        }

        private void LogCommand(Tuple<ControlCommand, int> command)
        {
            string bnc = string.Empty;

            // Later checks overwrite earlier ones, so with several flags the highest-numbered line
            // is logged, and with none the BNC field stays empty.
            command.Item1.StatusTwo.HasFlag(DataStatusTwo.BNCOne).If(() => bnc = "1");
            command.Item1.StatusTwo.HasFlag(DataStatusTwo.BNCTwo).If(() => bnc = "2");
            command.Item1.StatusTwo.HasFlag(DataStatusTwo.BNCThree).If(() => bnc = "3");

            ("Control Command Sent: ".AppendAfter(Environment.NewLine).AppendAfter(Environment.NewLine)
                .AppendAfter("Slot: ").AppendAfter(command.Item2.ToString()).AppendAfter(Environment.NewLine)
                .AppendAfter("Channel: ").AppendAfter(GetChannel(command.Item1.Id).DisplayName).AppendAfter(Environment.NewLine)
                .AppendAfter("BNC: ").AppendAfter(bnc).AppendAfter(Environment.NewLine)
                .AppendAfter("Enabled: ").AppendAfter(command.Item1.Enabled.ToString()).AppendAfter(Environment.NewLine).AppendAfter(Environment.NewLine)).AtInfo();
        }

        private int GetChannelSlot(Guid channelId)
        {
            var channel = GetChannel(channelId);

            if (channel.IsNotNull())
            {
                return channel.Module.SlotNumber;
            }

            // Returns 0 when the display configuration has no channel with this id.
            return 0;
        }

        private Channel GetChannel(Guid channelId)
        {
            // Linear search over a copy of the configured channels; returns null when no id
            // matches.
            foreach (var channel in displayConfiguration.Channels.ToList())
            {
                if (channelId.Equals(channel.Id))
                {
                    return channel;
                }
            }
            return null;
        }

        private bool ChannelIsDrivingBNC(Guid channelId, DataStatusTwo bncLine)
        {
            if (activeBNCs.ContainsKey(channelId))
            {
                if (activeBNCs[channelId].Contains(bncLine))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
