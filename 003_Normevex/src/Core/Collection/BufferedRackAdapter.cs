using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// A rack reached over the adapter's WCF channels (DeviceProtocols): its configuration,
    /// events, numbered snapshots and clock are read from the rack and buffered here.
    /// </summary>
    public class BufferedRackAdapter : BufferedRack
    {
        private readonly DeviceProtocols protocols;
        private readonly ISetpointRackBufferEvents bufferEvents;
        private readonly IDataTime dataTime;
        private ulong snapshotSequenceNumber;

        /// <param name="setpointRackBuffer">Buffers the snapshots read from the rack.</param>
        /// <param name="bufferEvents">Told of the events the rack pushes.</param>
        /// <param name="dataTime">The newest data time, the rack time while its clock cannot be read.</param>
        /// <param name="bufferedData">The buffered data of the rack.</param>
        public BufferedRackAdapter(Guid rackId, DeviceProtocols protocols, ISetpointRackBuffer setpointRackBuffer,
            ISetpointRackBufferEvents bufferEvents, IDataTime dataTime, IBufferedDataRetrieval bufferedData,
            IExceptionDeviationHelper excDevHelper, ITransientDetection transientDetection,
            RackConfigurationState initialState, IPoller rackStatePoller, int heartbeatRateMs)
            : base(rackId, setpointRackBuffer, initialState, rackStatePoller)
        {
            this.protocols = protocols;
            this.bufferEvents = bufferEvents;
            this.dataTime = dataTime;
            BufferedData = bufferedData;
            HeartbeatRateMs = heartbeatRateMs;
            ComponentStatus.ParentId = rackId;
        }

        /// <summary>
        /// When false the rack's clock is only set when forced.
        /// </summary>
        public bool SyncTimeEnabled { get; set; }

        public IBufferedDataRetrieval BufferedData { get; }

        public int HeartbeatRateMs { get; }

        private IRack Rack => protocols.DeviceProtocolBaseFactory.Get();

        /// <summary>
        /// The version number holds major, minor and build as decimal digit offsets.
        /// </summary>
        protected override string GetRackVersion()
        {
            var version = Rack.RackVersion;
            return string.Format("{0}.{1}.{2}", version / ShiftIntOffsetMajorVersion,
                version % ShiftIntOffsetMajorVersion / ShiftIntOffsetMinorVersion, version % ShiftIntOffsetMinorVersion / ShiftIntOffsetBuildVersion);
        }

        protected override IList<Record> GetConfigInner()
        {
            return ReadRecords(protocols.DeviceProtocolFactory.Get().GetConfig());
        }

        protected override IList<EventView> GetEventsInner()
        {
            return ReadRecords(protocols.DeviceProtocolFactory.Get().GetEvents()).OfType<EventView>().ToList();
        }

        /// <summary>
        /// Reads the rack's snapshots after the last one read until the rack has none newer. A
        /// rack that reset its numbering answers with sequence 0 and is read again from its start.
        /// </summary>
        protected override void ProcessDataInner()
        {
            while (true)
            {
                var request = snapshotSequenceNumber + 1;
                var snapshot = protocols.DeviceProtocolFactory.Get().GetSnapshot(new SnapshotId { SequenceId = request });
                if (snapshot.SequenceId == 0)
                {
                    Log.AtWarning("Rack reset its snapshot sequence", GetRackDisplayName());
                    snapshotSequenceNumber = 0;
                    return;
                }
                var records = ReadRecords(snapshot.SnapshotRecords);
                if (snapshot.SequenceId < request || !records.Any())
                {
                    return;
                }
                snapshotSequenceNumber = snapshot.SequenceId;
                ProcessSnapshot(records);
            }
        }

        protected override DateTime GetRackTimeInner()
        {
            try
            {
                return protocols.DeviceTimeFactory.Get().GetTime();
            }
            catch (Exception exc)
            {
                exc.Log("Failed to read rack time", GetRackDisplayName());
                return dataTime.HasTime() ? dataTime.GetTime() : DateTime.MinValue;
            }
        }

        public override void SetRackTime(bool force, DateTime timestamp)
        {
            if (force || SyncTimeEnabled)
            {
                protocols.DeviceTimeFactory.Get().SetTime(timestamp);
            }
        }

        protected override void StartInner()
        {
            snapshotSequenceNumber = 0;
            protocols.DeviceProtocolEvents.NewConfigurationEvent += RackNewConfiguration;
            protocols.DeviceProtocolEvents.EventsAddedEvent += RackEventsAdded;
        }

        protected override void StopInner()
        {
            protocols.DeviceProtocolEvents.NewConfigurationEvent -= RackNewConfiguration;
            protocols.DeviceProtocolEvents.EventsAddedEvent -= RackEventsAdded;
        }

        /// <summary>
        /// The rack changed its configuration: it is read again on the next poll.
        /// </summary>
        private void RackNewConfiguration()
        {
            Log.AtInfo("Rack has a new configuration", GetRackDisplayName());
            NeedsConfiguration = true;
            NewConfiguration();
        }

        private void RackEventsAdded(Stream eventStream)
        {
            var events = ReadRecords(eventStream).OfType<EventView>().ToList();
            if (events.Any())
            {
                bufferEvents.HasNewEvents(events);
            }
        }

        private static IList<Record> ReadRecords(Stream stream)
        {
            return stream.IsNull() ? new List<Record>() : stream.ToObjects();
        }
    }
}
