using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Stands in for a rack by playing back a recorded database (.cms): its configuration goes to
    /// the simulator store and its trend values are answered as current data, Speed times faster
    /// than real time. At the end of the recording it waits pauseTimeMinutes, then starts over.
    /// </summary>
    public class PlaybackProtocol : ISurrogateProtocol
    {
        private readonly IBufferedDataRetrieval retrieval;
        private readonly IStore store;
        private readonly int pauseTimeMinutes;
        private readonly bool randomizeRackId;
        private DateTime recordingStart;
        private DateTime clockStart;
        private DateTime? pauseUntil;
        private bool running;

        public PlaybackProtocol(IBufferedDataRetrieval retrieval, IStore store, Device device, int pauseTimeMinutes, bool randomizeRackId)
        {
            this.retrieval = retrieval;
            this.store = store;
            this.pauseTimeMinutes = pauseTimeMinutes;
            this.randomizeRackId = randomizeRackId;
            Device = device;
            Speed = 1;
        }

        #region Properties

        /// <summary>
        /// Firmware images and commits are taken as if a rack had stored them; otherwise they are
        /// refused.
        /// </summary>
        public bool SimulateFirmware { get; set; }

        public int Speed { get; set; }

        public bool IsActive { get; private set; }

        public Device Device { get; private set; }

        #endregion

        #region ISurrogateProtocol

        /// <summary>
        /// Opens the recording and loads its configuration; with randomizeRackId its modules get a
        /// new rack id, so the playback counts as another rack.
        /// </summary>
        public bool Activate(string fileName)
        {
            retrieval.Initialize(fileName, Path.GetFileNameWithoutExtension(fileName));
            var configuration = retrieval.GetConfiguration();
            if (randomizeRackId)
            {
                var rackId = Guid.NewGuid();
                configuration.OfType<Module>().Each(m => m.RackId = rackId);
            }

            store.Send(configuration.ToStream());
            recordingStart = retrieval.GetMinDataTime(CrashFileTypes.FastTrend, MeasurementIds(), DateTime.MinValue, DateTime.MaxValue);
            IsActive = true;
            return true;
        }

        public void Deactivate()
        {
            Stop();
            retrieval.CloseReader();
            IsActive = false;
        }

        public void Set(Stream stream, Set message, Action<float> progress = null)
        {
            CheckFirmware(message.Resource);
            progress?.Invoke(100f);
        }

        public void Set(Resource resource)
        {
            CheckFirmware(resource);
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
                case Resource.CurrentData:
                    return running ? CurrentData() : new MemoryStream();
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
            clockStart = DateTime.UtcNow;
            pauseUntil = null;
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

        #region Playback

        private void CheckFirmware(Resource resource)
        {
            var firmware = resource == Resource.FirmwareImage || resource == Resource.FirmwareCommit;
            (firmware && !SimulateFirmware).Throws<NotSupportedException>("Playback does not take firmware");
        }

        /// <summary>
        /// The recorded value of every measurement at the playback time.
        /// </summary>
        private Stream CurrentData()
        {
            var now = DateTime.UtcNow;
            if (pauseUntil.HasValue)
            {
                if (now < pauseUntil.Value)
                {
                    return new MemoryStream();
                }

                pauseUntil = null;
                clockStart = now;
            }

            var playTime = recordingStart + TimeSpan.FromTicks((now - clockStart).Ticks * Math.Max(1, Speed));
            var values = retrieval.GetValue(CrashFileTypes.FastTrend, MeasurementIds(), playTime).Where(v => v.Points.Any()).ToList();
            if (values.Count == 0)
            {
                pauseUntil = now.AddMinutes(pauseTimeMinutes);
            }

            return values.Select(v => new Data { Id = v.Id, Value = (float)v.Points.Last().DataValue, Status = v.Points.Last().Status, TimeStamp = now }).ToStream();
        }

        private List<CacheId> MeasurementIds()
        {
            return store.All(new Measurement()).Select(m => new CacheId(m.Id, DataReference.HasValue)).ToList<CacheId>();
        }

        #endregion
    }
}
