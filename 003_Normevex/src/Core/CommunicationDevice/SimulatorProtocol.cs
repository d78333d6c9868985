using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Events;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Stands in for a rack: a configuration file (.set or .config) is loaded into the simulator
    /// store, and requests are answered from it. Between Start and Stop the measurements get
    /// simulated values and the channels simulated waveforms; a measurement going into or out of
    /// danger is kept as an alarm event, which the event collection asks for.
    /// </summary>
    public class SimulatorProtocol : ISurrogateProtocol
    {
        private static readonly Random random = new Random();
        private readonly IStore store;
        private bool running;
        private DateTime lastWaveforms = DateTime.MinValue;
        private readonly List<Event> alarmEvents = new List<Event>();
        private readonly HashSet<Guid> inDanger = new HashSet<Guid>();

        public SimulatorProtocol(IStore store, Device device)
        {
            this.store = store;
            Device = device;
            Speed = 1;
        }

        #region Properties

        /// <summary>
        /// A channel's waveform is sent at most once in this many seconds.
        /// </summary>
        public int SecondsBetweenWaveforms { get; set; }

        /// <summary>
        /// Now and then a simulated value goes above its measurement's maximum with the danger
        /// status, which raises an alarm event.
        /// </summary>
        public bool DoRandomEvents { get; set; }

        public int Speed { get; set; }

        public bool IsActive { get; private set; }

        public Device Device { get; private set; }

        #endregion

        #region ISurrogateProtocol

        /// <summary>
        /// Loads the records of the configuration file into the simulator store.
        /// </summary>
        public bool Activate(string fileName)
        {
            using (var file = File.OpenRead(fileName))
            {
                var records = new MetFile(MetFileType.Default).Validate(file, false).ToObjects<Record>();
                store.Send(records.ToStream());
            }

            IsActive = true;
            return true;
        }

        public void Deactivate()
        {
            Stop();
            IsActive = false;
        }

        public void Set(Stream stream, Set message, Action<float> progress = null)
        {
            // A configuration sent to the whole rack replaces the simulated one; one sent to a slot
            // adds and updates that module's records. Other resources are taken and dropped.
            if (message.Resource == Resource.MainConfig || message.Resource == Resource.SafeConfigSend)
            {
                store.StoreSentConfiguration(stream, message.Slot);
            }

            progress?.Invoke(100f);
        }

        public void Set(Resource resource)
        {
        }

        public Stream Get(Resource resource)
        {
            return Get(resource, null, 0);
        }

        public Stream Get(Resource resource, List<Record> record, int slot = 0)
        {
            switch (resource)
            {
                case Resource.MainConfig:
                    return store.Retrieve();
                case Resource.ManufacturingInformation:
                    return store.All(new ModuleInformation()).Where(m => slot == 0 || m.Number == slot).ToStream();
                case Resource.SlotInformation:
                    return new List<Record> { new SlotInformation { Id = Guid.NewGuid(), SlotNumber = Device.SlotNumber } }.ToStream();
                case Resource.Time:
                    return new List<Record> { new Data { Id = Device.Id, TimeStamp = DateTime.UtcNow, Status = (uint)DataStatus.Valid } }.ToStream();
                case Resource.CurrentData:
                    return running ? CurrentData() : new MemoryStream();
                case Resource.CurrentWaveformData:
                    return running ? CurrentWaveforms() : new MemoryStream();
                case Resource.AlarmEvents:
                    return AlarmEvents((record?.FirstOrDefault() as Event)?.SequenceNumber ?? 0);
                default:
                    return new MemoryStream();
            }
        }

        public Stream Get(Resource resource, List<Record> record, int slot, bool canIncrement)
        {
            return Get(resource, record, slot);
        }

        public void Cancel(Guid messageId)
        {
        }

        public void BeginTransaction()
        {
        }

        public void EndTransaction()
        {
        }

        public void Start()
        {
            running = IsActive;
        }

        public void Stop()
        {
            running = false;
        }

        public void Dispose()
        {
            Stop();
        }

        #endregion

        #region Simulation

        /// <summary>
        /// One value per measurement, drawn between its minimum and maximum.
        /// </summary>
        private Stream CurrentData()
        {
            var now = DateTime.UtcNow;
            return store.All(new Measurement()).Select(m =>
            {
                var data = new Data { Id = m.Id, TimeStamp = now, Status = (uint)DataStatus.Valid };
                data.Value = m.Minimum + (float)random.NextDouble() * (m.Maximum - m.Minimum);
                if (DoRandomEvents && random.Next(100) == 0)
                {
                    data.Value = m.Maximum * 1.1f;
                    data.Status |= (uint)DataStatus.DataStatusChannelDanger;
                }

                AlarmEvent(m.Id, now, (data.Status & (uint)DataStatus.DataStatusChannelDanger) != 0);
                return data;
            }).ToStream();
        }

        /// <summary>
        /// A measurement going into danger, or back out of it, is kept as an alarm event with the
        /// next sequence number.
        /// </summary>
        private void AlarmEvent(Guid source, DateTime time, bool danger)
        {
            lock (alarmEvents)
            {
                if (danger ? inDanger.Add(source) : inDanger.Remove(source))
                {
                    alarmEvents.Add(new Event { Id = Guid.NewGuid(), SequenceNumber = (uint)alarmEvents.Count + 1, TimeStamp = time, EventType = EventType.Danger, EventDirection = danger ? Direction.In : Direction.Out, Source = source });
                }
            }
        }

        /// <summary>
        /// The alarm events from the asked sequence number on, or only the newest one when the
        /// latest is asked for.
        /// </summary>
        private Stream AlarmEvents(uint from)
        {
            lock (alarmEvents)
            {
                var events = from == EventCollectionService.REQUEST_LATEST_SEQUENCE ? alarmEvents.Skip(alarmEvents.Count - 1) : alarmEvents.Where(e => e.SequenceNumber >= from);
                return events.ToList<Record>().ToStream();
            }
        }

        /// <summary>
        /// One asynchronous waveform per channel, once every SecondsBetweenWaveforms.
        /// </summary>
        private Stream CurrentWaveforms()
        {
            if ((DateTime.UtcNow - lastWaveforms).TotalSeconds < SecondsBetweenWaveforms)
            {
                return new MemoryStream();
            }

            lastWaveforms = DateTime.UtcNow;
            var sampleRate = 2560f;
            return store.All(new Channel())
                .Select(c => WaveformSimulator.Create(false, sampleRate).GetWaveform(ModuleInformation.LegacyMaxWaveformLength, c.Id, false))
                .ToStream();
        }

        #endregion
    }
}
