/*
 * WaveformData holds one captured waveform: its samples, firmware timestamps, sample rate and
 * status. It splits long waveforms into 2048-sample pieces for firmware and expands samples into
 * NormevexValue time series bracketed by marker values. It also reports the record's start or end
 * time. WaveformRecordView joins a Waveform with the Channel sharing its Id and that channel's
 * Module, both loaded from a repository, to build slot/channel/name labels. Its query hooks All
 * and ConvertFrom build the views for every waveform or for a single record.
 */
namespace Normevex.Core.Domain.DataRecords
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    using Extensions;
    using Interfaces;
    using Model;
    using Newtonsoft.Json;
    using ProtoBuf;
    using SubSonic.SqlGeneration.Schema;

    [DataContract]
    [ProtoContract]
    public class WaveformData : Record, IRecordTime, IAsset
    {
        /// <summary>
        /// This is the largest sample count one firmware waveform carries; ToFirmwareWaveforms cuts
        /// exact multiples of it into pieces of this size.
        /// </summary>
        public const int FirmwareWaveformSize = 2048;
        [DataMember]
        [ProtoMember(1)]
        public uint Status { get; set; }

        [DataMember]
        [ProtoMember(2)]
        public float DataRate { get; set; }

        [DataMember]
        [ProtoMember(3)]
        public int WaveformType { get; set; }

        /// <summary>
        /// Only type 2 counts as synchronous; every other value takes the asynchronous path in
        /// ToNormevexValues and GetRecordTime.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool IsSynchronous => WaveformType == 2;

        [DataMember]
        [ProtoMember(4, IsPacked = true)]
        public IList<float> WaveformSamples { get; set; }

        /// <summary>
        /// The expansion methods convert these values with FastTrendData.FromFirmwareTime, while
        /// GetRecordTime adds them as ticks to FastTrendData.BaseTime. ZigZag encoding keeps
        /// negative values compact on the wire.
        /// </summary>
        [DataMember]
        [ProtoMember(5, IsPacked = true, DataFormat = DataFormat.ZigZag)]
        public IList<long> TimeStamps { get; set; }

        [DataMember]
        [ProtoMember(6)]
        public float InterestingNess { get; set; }

        [DataMember]
        [ProtoMember(7)]
        public uint WaveformSize { get; set; }

        /// <summary>
        /// Only the scalar fields are set here. ToFirmwareWaveforms, ToNormevexValues and
        /// GetRecordTime read WaveformSamples and TimeStamps, so callers set both lists before
        /// using those methods.
        /// </summary>
        public WaveformData()
        {
            WaveformType = 0;
            DataRate = 0;
            Status = 0;
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<WaveformData>(this);
        }

        public override string ToString()
        {
            // Status is printed as eight hexadecimal digits, for example 0000001A.
            return Id + ", " + (IsSynchronous ? "Synchronous" : "Asynchronous") + ", " + DataRate + ", " + Status.ToString("X8");
        }

        // Firmware only handles 2048 samples
        // so we split large samples to be sent in 2048 chunk segments
        public IList<WaveformData> ToFirmwareWaveforms()
        {
            // The list starts with this instance, so a waveform of 2048 samples or fewer comes
            // back unsplit as a one-item list holding the same object.
            List<WaveformData> list = new List<WaveformData> { this };
            if (WaveformSamples.Count <= FirmwareWaveformSize)
            {
                return list;
            }

            // Only exact multiples of 2048 are split. Any other length above 2048 falls through
            // and returns the one-item list holding this waveform unchanged.
            if (WaveformSamples.Count % FirmwareWaveformSize == 0)
            {
                var numberOfChunks = WaveformSamples.Count / FirmwareWaveformSize;
                // Timestamps are shared out evenly and rounded down. For example, 6144 samples
                // with 7 timestamps give 3 chunks with 2 timestamps each.
                var numberOfTimestampsPerChunk = Convert.ToInt32(Math.Floor((double)TimeStamps.Count / numberOfChunks));
                list = new List<WaveformData>();
                numberOfChunks.Times(x =>
                {
                    var individualWaveform = Clone<WaveformData>();
                    individualWaveform.WaveformSize = FirmwareWaveformSize;
                    // Chunk x takes samples x*2048 through x*2048+2047, so chunk 2 covers 4096 to
                    // 6143. With more than one timestamp per chunk, each chunk takes
                    // numberOfTimestampsPerChunk + 1 timestamps, so neighbouring chunks share a
                    // boundary timestamp; with 2 per chunk, chunk 1 gets indexes 2 to 4.
                    individualWaveform.WaveformSamples = WaveformSamples.Skip(x * FirmwareWaveformSize).Take(FirmwareWaveformSize).ToList();
                    // With one timestamp or fewer per chunk, each chunk gets a single timestamp:
                    // the first one plus the chunk's start offset, x * FirmwareWaveformSize / DataRate
                    // seconds in 100 ns ticks.
                    individualWaveform.TimeStamps = (numberOfTimestampsPerChunk <= 1)
                        ? new List<long>
                        {
                                TimeStamps.First() +  Convert.ToInt64(((double)x * FirmwareWaveformSize / DataRate) * 10000000)
                        }
                        : TimeStamps.Skip(x * numberOfTimestampsPerChunk).Take(numberOfTimestampsPerChunk + 1).ToList();
                    // Only the first chunk keeps the original InterestingNess; later chunks get
                    // -1.
                    if (x != 0)
                    {
                        individualWaveform.InterestingNess = -1;
                    }
                    list.Add(individualWaveform);
                });
            }

            return list;
        }

        public IList<NormevexValue> ToNormevexValues()
        {
            // No timestamps gives an empty list. Otherwise WaveformType selects the synchronous or
            // the asynchronous expansion.
            if (TimeStamps.Count <= 0)
            {
                return new List<NormevexValue>();
            }

            return IsSynchronous ? GetSyncWaveformAsNormevexValues() : GetAsyncWaveformAsNormevexValues();
        }

        private List<NormevexValue> GetAsyncWaveformAsNormevexValues()
        {
            // A zero DataRate leaves no sample spacing to work from, so the result is empty.
            if (TimeStamps.Count <= 0 || DataRate == 0)
            {
                return new List<NormevexValue>();
            }

            uint activeStatus = Status;
            // This is the default spacing between samples in 100 ns ticks, 10,000,000 ticks per
            // second divided by the rate. For example, 25600 Hz gives 390.625 ticks.
            double sampleTimeOffset = 10000000.0 / DataRate;
            DateTime bufferStartTime = FastTrendData.FromFirmwareTime(TimeStamps[0]);
            var result = new List<NormevexValue>(WaveformSamples.Count + 2);

            DateTime recordBegin = FastTrendData.FromFirmwareTime(TimeStamps[0]);
            // The series opens with a marker value of 810000 at the first timestamp and, at the
            // end, closes with 810001. Both markers carry Status.
            result.Add(new NormevexValue(recordBegin, 810000d, Status));

            // With two or more timestamps, the span from the first to the last timestamp divided
            // by the sample count replaces the DataRate spacing. For example, 800,000 ticks over
            // 2048 samples gives 390.625 ticks, and the last sample falls one spacing before the
            // final timestamp.
            if (TimeStamps.Count > 1)
            {
                // Calculate the new sample timeOffset in FW ticks
                var newSampleTimeOffset = (double)(FastTrendData.FromFirmwareTime(TimeStamps[TimeStamps.Count - 1]) - bufferStartTime).Ticks / WaveformSamples.Count;
                Log.AtDebug($"Updating sample timestamp offset from {sampleTimeOffset} to {newSampleTimeOffset} for waveform: {Id}");
                sampleTimeOffset = newSampleTimeOffset;
            }

            int i;
            for (i = 0; i < WaveformSamples.Count; i++)
            {
                // Each offset is computed from the index and floored to whole ticks, so rounding
                // error does not build up from sample to sample.
                var offset = (long)Math.Floor(sampleTimeOffset * i);
                result.Add(new NormevexValue(bufferStartTime.AddTicks(offset), WaveformSamples[i], activeStatus));
            }

            // The closing marker reuses the time of the last value added, which is the opening
            // marker's time when there are no samples.
            result.Add(new NormevexValue(result[result.Count - 1].TimeValue, 810001d, Status));
            return result;
        }

        private List<NormevexValue> GetSyncWaveformAsNormevexValues()
        {
            // The synchronous expansion needs at least two timestamps, because each block of
            // samples lies between one timestamp and the next.
            if (TimeStamps.Count <= 1)
            {
                return new List<NormevexValue>();
            }

            uint activeStatus = Status;
            // The rate is rounded half up to a whole number of samples per block. For example,
            // 63.6 becomes 64, and a rate below 0.5 gives an empty list.
            int dataRate = (int)Math.Floor(DataRate + 0.5);
            if (dataRate <= 0)
            {
                return new List<NormevexValue>();
            }

            int numIntervals = WaveformSamples.Count / dataRate;
            // numIntervals only sizes the list: room for the samples, one separator per block and
            // the two markers.
            var result = new List<NormevexValue>(WaveformSamples.Count + numIntervals + 2);

            DateTime recordBegin = FastTrendData.FromFirmwareTime(TimeStamps[0]);
            result.Add(new NormevexValue(recordBegin, 810000d, Status));

            int k = 0;
            // Each pair of consecutive timestamps bounds one block. A block holds a -1234567
            // separator value at the block start, then up to dataRate samples spread over the gap.
            for (int j = 0; j < TimeStamps.Count - 1; j++)
            {
                // The raw timestamp difference divided by the unrounded DataRate is used as ticks.
                // For example, a gap of 1,000,000 at rate 64 gives 15625 ticks per sample.
                var sampleTimeOffset = (double)(TimeStamps[j + 1] - TimeStamps[j]) / DataRate;
                var bufferStartTime = FastTrendData.FromFirmwareTime(TimeStamps[j]);
                result.Add(new NormevexValue(bufferStartTime, -1234567d, activeStatus));

                // k carries on across blocks and stops the inner loop once the samples run out, so
                // any remaining blocks get only their separator. Samples beyond (TimeStamps.Count
                // - 1) * dataRate are not emitted.
                for (int i = 0; i < dataRate && k < WaveformSamples.Count; ++k, ++i)
                {
                    var offset = (long)Math.Floor(sampleTimeOffset * i);
                    result.Add(new NormevexValue(bufferStartTime.AddTicks(offset), WaveformSamples[k], activeStatus));
                }
            }
            result.Add(new NormevexValue(result[result.Count - 1].TimeValue, 810001d, Status));
            return result;
        }

        public DateTime GetRecordTime(bool isLatest)
        {
            // With no timestamps, the result is DateTime.MinValue when the latest time is asked
            // for and DateTime.MaxValue otherwise.
            DateTime resultTime = isLatest ? DateTime.MinValue : DateTime.MaxValue;

            if (!TimeStamps.Any())
            {
                return resultTime;
            }

            // The first timestamp is taken as ticks after FastTrendData.BaseTime; this value is
            // the start time returned when isLatest is false.
            resultTime = FastTrendData.BaseTime.AddTicks(TimeStamps.First());

            if (isLatest)
            {
                if (IsSynchronous)
                {
                    // Synchronous records end at their last timestamp.
                    resultTime = FastTrendData.BaseTime.AddTicks(TimeStamps.Last());
                }
                else
                {
                    // Asynchronous records end WaveformSize / DataRate seconds after the first
                    // timestamp. For example, 2048 samples at 25600 Hz add 0.08 s.
                    resultTime = resultTime.AddSeconds(WaveformSize / DataRate);
                }
            }

            return resultTime;
        }
    }

    [Model.Meta.Composite]
    [ProtoContract]
    public class WaveformRecordView : Record, IViewSelectable
    {
        private Waveform waveform;

        private String displayPath;
        private String designName;

        private Channel channel;
        private Module module;
        private Tag asset1;
        private Tag asset2;

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string NamePath
        {
            get
            {
                // Builds the path from slot number, channel number and waveform name, leaving out
                // any part that is null. For example, slot 3, channel 2 and waveform Direct give
                // 3/2/Direct.
                var path = "";
                if (Module.IsNotNull())
                {
                    path += Module.SlotNumberUI.ToString() + "/";
                }

                if (Channel.IsNotNull())
                {
                    path += Channel.ChannelNumberUI.ToString() + "/";
                }

                if (Waveform.IsNotNull())
                {
                    path += Waveform.DisplayName;
                }

                return path;
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public override string DisplayName
        {
            get
            {
                // This has the same shape as NamePath but uses the module and channel names
                // instead of their numbers.
                var path = "";
                if (Module.IsNotNull())
                {
                    path += Module.Name + "/";
                }

                if (Channel.IsNotNull())
                {
                    path += Channel.Name + "/";
                }

                if (Waveform.IsNotNull())
                {
                    path += Waveform.DisplayName;
                }

                return path;
            }
        }

        public override String DisplayPath
        {
            get
            {
                if (Waveform != null)
                {
                    // A missing Module or Channel leaves its part of the path empty.
                    return Module?.SlotNumberUI + "/" + Channel?.DisplayName + "/" + Waveform.DisplayName;
                }

                // Without a waveform, the path is the translated Empty text.
                return "Empty".Translate();
            }

            set
            {
                displayPath = value;
            }
        }

        public override String DesignName
        {
            get
            {
                var path = "";
                if (Module.IsNotNull())
                {
                    path += Module.Name + "/";
                }

                if (Channel.IsNotNull())
                {
                    path += Channel.Name + "/";
                }

                if (Waveform.IsNotNull())
                {
                    path += Waveform.DisplayName;
                    // The measurement type's description is added in parentheses only when the
                    // waveform's Meta is a MeasurementType.
                    if (Waveform.Meta is MeasurementType measurementType)
                    {
                        path += " (" + measurementType.Description + ")";
                    }
                }

                return path;
            }

            set
            {
                designName = value;
            }
        }

        [DataMember]
        [ProtoMember(1)]
        public Waveform Waveform
        {
            set
            {
                Set(ref waveform, value, "Waveform");
            }
            get
            {
                return waveform;
            }
        }

        [DataMember]
        [ProtoMember(2)]
        public Channel Channel
        {
            set
            {
                Set(ref channel, value, "Channel");
            }
            get
            {
                return channel;
            }
        }

        [DataMember]
        [ProtoMember(3)]
        public Module Module
        {
            set
            {
                Set(ref module, value, "Module");
            }
            get
            {
                return module;
            }
        }

        [DataMember]
        [ProtoMember(4)]
        public Tag Asset1
        {
            set
            {
                Set(ref asset1, value, "Asset1");
            }
            get
            {
                return asset1;
            }
        }

        [DataMember]
        [ProtoMember(5)]
        public Tag Asset2
        {
            set
            {
                Set(ref asset2, value, "Asset2");
            }
            get
            {
                return asset2;
            }
        }

        
        public override IList<Record> GetItems()
        {
            // Returns this view together with its Waveform and Channel; the Module is not part of
            // the list.
            return new List<Record>{this}.Append(Waveform).Append(Channel);
        }

        protected override IQueryableRecord GetQuery()
        {
            // Views are keyed to Waveform records: All builds every view from a repository, and
            // ConvertFrom builds one view from a single Waveform record. The lambda maps a view to
            // its Channel and Waveform.
            return new CustomRecordQuery<WaveformRecordView>(this, typeof(Waveform), All, view => new List<Record> { view.Channel, view.Waveform }, ConvertFrom);
        }

        IEnumerable<WaveformRecordView> All(SubSonic.Repository.IRepository repo)
        {
            // Modules and channels are each loaded once into dictionaries keyed by Id, so every
            // waveform is joined in memory instead of with a query per waveform.
            var modules = (from m in repo.All<Module>() select m).ToList().ToDictionary(x => x.Id, x => x);
            var channels = (from c in repo.All<Channel>() select c).ToList().ToDictionary(x => x.Id, x => x);
            Dictionary<Guid, WaveformRecordView> localized = new Dictionary<Guid, WaveformRecordView>();

            var waveforms = from w in repo.All<Waveform>() select w;

            foreach (var w in waveforms)
            {
                // The channel is looked up by the waveform's own Id, so a waveform and its channel
                // are matched by sharing one Id.
                WaveformRecordView result = new WaveformRecordView
                {
                    Id = w.Id,
                    Waveform = w,
                    Channel = channels.LookUpOrDefault(w.Id),
                };

                Module module;
                // The module is attached only when a channel was found and its ModuleId is among
                // the loaded modules.
                if (result.Channel.IsNotNull() && modules.TryGetValue(result.Channel.ModuleId, out module))
                {
                    result.Module = module;
                }

                // Dictionary.Add throws ArgumentException if two waveforms share an Id.
                localized.Add(w.Id, result);
            }

            // Sorting happens only when the first view has a module; views without a module or
            // channel sort first.
            if (localized.Values.Count > 0 && localized.Values.First().Module.IsNotNull())
            {
                // Ties on slot and channel number are broken by waveform Id, so the order does not
                // depend on the order the repository returns.
                return localized.Values.OrderBy(r => r.Module?.SlotNumber).ThenBy(r => r.Channel?.Number).ThenBy(r => r.Waveform.Id);
            }

            return localized.Values;
        }

        static WaveformRecordView ConvertFrom(SubSonic.Repository.IRepository repo, Record rec)
        {
            Module module = null;
            // rec is expected to be a Waveform. Any other type makes the as cast yield null, which
            // the NotNull check on the next line rejects.
            var waveform = rec as Waveform;
            waveform.NotNull<NullReferenceException>();
            // This is the same Id-sharing join as in All: the channel is read by the waveform's Id
            // and the module by the channel's ModuleId.
            var channel = repo.Single<Channel>(waveform.Id);
            if (channel.IsNotNull())
            {
                module = repo.Single<Module>(channel.ModuleId);
            }

            var result = new WaveformRecordView
            {
                Id = waveform.Id,
                Waveform = waveform,
                Channel = channel,
            };
            if (module.IsNotNull())
            {
                result.Module = module;
            }

            return result;
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public string ViewName 
        {
            get
            {
                if (UseActiveRecord)
                {
                    // When UseActiveRecord is set, Meta is cast directly to MeasurementType, so
                    // any other Meta type throws InvalidCastException. Otherwise the name is an
                    // empty string.
                    return ((MeasurementType)this.Waveform.Meta).ViewName;
                }

                return string.Empty;
            }
        }

        // For serialization
        public WaveformRecordView()
        {
        }
    }
}
