using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using PointInterpolater = Normevex.Core.Client.Helpers.PointInterpolater;

namespace Normevex.Core.Domain.DataRecords
{
    /// <summary>
    /// Uncompressed variant that stores one full status and one absolute tick count from the 1970
    /// UTC epoch per sample. All three lists are kept at the same length.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class FastTrendData : Record, IFastTrend, IRecordTime
    {
        /// <summary>Firmware time epoch is January 1 1970</summary>
        public static readonly DateTime BaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static long ToFirmwareTime(DateTime time) => time.ToUniversalTime().Subtract(BaseTime).Ticks;
        public static DateTime FromFirmwareTime(long ticks) => FastTrendData.BaseTime.AddTicks(ticks);

        /// <summary>
        /// Pads in-memory fast trend data to make high quality, continuous in-memory data
        /// not intended to be persisted
        /// </summary>
        /// <param name="id"> Id of data</param>
        /// <param name="valueList"> List of data to pad </param>
        /// <param name="startTime"> Time of first record </param>
        /// <param name="endTime"> Time corresponding to the last record </param>
        /// <param name="deviation"> Padding deviation rate from 0 to 1</param>
        /// <returns>Padded fastTrendData</returns>
        public static FastTrendData CreateAndPad(Guid id, IList<NormevexValue> valueList, DateTime startTime, DateTime endTime, float deviation)
        {
            var fastTrend = new FastTrendData
            {
                Id = id,
                DataList = new List<float>(),
                StatusList = new List<uint>(),
                TimestampList = new List<long>()
            };

            if (valueList != null)
            {
                valueList = valueList.Where(v => v.IsNotNull() && v.TimeValue >= startTime && v.TimeValue <= endTime).ToList();
            }

            // Return empty fasttrend if valueList is empty
            if (valueList == null || valueList.Count == 0)
            {
                return fastTrend;
            }

            // This is the local-to-UTC shift. Subtracting it from a local tick count gives ticks
            // since the epoch in UTC, for example UTC+2 adds two hours of ticks to the offset.
            long offsetTicks = startTime.Ticks - startTime.ToUniversalTime().Subtract(BaseTime).Ticks;
            var currentTime = startTime;
            var prevNormevexValue = valueList.First();
            // The seed is the current millisecond, 0 to 999, so padding noise can repeat between
            // calls.
            var random = new Random(DateTime.Now.Millisecond);

            // The loop steps in 80 ms slices from startTime to endTime and emits exactly one point
            // per slice. A long range can therefore produce very many points, for example 45,000
            // for one hour.
            while (currentTime <= endTime)
            {
                var endTimeSlice = currentTime.AddMilliseconds(80);
                // Only the first value found in each slice is kept, and a value at a slice
                // boundary matches both neighbouring slices.
                var normevexValue = valueList.FirstOrDefault(x => x.TimeValue >= currentTime && x.TimeValue <= endTimeSlice);

                if (normevexValue.IsNotNull())
                {
                    fastTrend.DataList.Add((float)normevexValue.DataValue);
                    fastTrend.StatusList.Add(normevexValue.Status);
                    fastTrend.TimestampList.Add(normevexValue.TimeValue.Ticks - offsetTicks);

                    prevNormevexValue = normevexValue;
                }
                else
                {
                    //Add padding bounded by deviation
                    var padding = random.NextDouble() * deviation;
                    // Padding is uniform in the range of the previous value plus or minus
                    // deviation/2. For example, 10.0 with deviation 0.2 gives a value from 9.9 to
                    // 10.1.
                    float bounded = Convert.ToSingle(
                            prevNormevexValue.DataValue - (deviation / 2) + padding);
                    fastTrend.DataList.Add(bounded);
                    fastTrend.StatusList.Add(prevNormevexValue.Status);
                    fastTrend.TimestampList.Add(endTimeSlice.Ticks - offsetTicks);
                }
                currentTime = endTimeSlice;
            }
            return fastTrend;
        }

        /// <summary>
        /// Creates S500 FastTrendData from a list of normevex values.
        /// </summary>
        /// <param name="id">The asset id of the FastTrendData</param>
        /// <param name="valueList">The list of normevex values from SiNormevex client</param>
        /// <returns></returns>
        public static FastTrendData Create(Guid id, IList<NormevexValue> valueList)
        {
            var fastTrend = new FastTrendData
            {
                Id = id,
                DataList = new List<float>(),
                StatusList = new List<uint>(),
                TimestampList = new List<long>()
            };

            if (valueList != null)
            {
                valueList = valueList.Where(v => v.IsNotNull()).ToList();
            }

            // Return empty fasttrend if valueList is empty
            if (valueList == null || valueList.Count == 0)
            {
                return fastTrend;
            }

            // First value must be used to calculate timestamps going forward
            long offsetTicks = valueList.First().TimeValue.Ticks - valueList.First().TimeValue.ToUniversalTime().Subtract(BaseTime).Ticks;

            fastTrend.DataList = valueList.Select(v => (float)v.DataValue).ToList();
            fastTrend.StatusList = valueList.Select(v => v.Status).ToList();
            fastTrend.TimestampList = valueList.Select(v => v.TimeValue.Ticks - offsetTicks).ToList();

            return fastTrend;
        }

        public static Guid GetAssetId(TimeSeriesData tsd)
        {
            return GetAssetId(tsd.Attribute, tsd.AssociatedId, tsd.Id);
        }

        public static Guid GetAssetId(CacheId cacheId)
        {
            return GetAssetId(cacheId.Attribute, cacheId.AssociatedId, cacheId.Id);
        }

        private static Guid GetAssetId(string attribute, Guid associatedId, Guid id)
        {
            // Scaled data, a missing attribute or an empty associated id uses the record's own id;
            // otherwise the associated id is the asset.
            return "ScaledData".Equals(attribute) || string.IsNullOrEmpty(attribute) || associatedId == Guid.Empty ? id : associatedId;
        }

        [DataMember]
        [ProtoMember(1, IsPacked = true)]
        public IList<uint> StatusList
        {
            get { return statusList; }
            set { Set(ref statusList, value); }
        }

        [DataMember]
        [ProtoMember(2, IsPacked = true)]
        public IList<float> DataList
        {
            get { return dataList; }
            set { Set(ref dataList, value); }
        }

        [DataMember]
        [ProtoMember(3, IsPacked = true, DataFormat = DataFormat.ZigZag)]
        public IList<long> TimestampList
        {
            get { return this.timestampList; }
            set { this.Set(ref this.timestampList, value); }
        }

        [DataMember(IsRequired = false)]
        [ProtoMember(4, IsPacked = true)]
        public IList<uint> RackStatusList
        {
            get { return rackStatusList; }
            set { Set(ref rackStatusList, value); }
        }

        /// <summary>
        /// A hardware/software sync counter for FastTrendData sample list. This guarantees 1:1 data pair correspondence at 8 Hz.
        /// It counts every other 100 msec period within the S500 operating cycle. The value readings are remapped to start at 0
        /// and are not used as measurement value in any case. The value readings are only used as a sync reference and all the
        /// other values are guaranteed to align on the trend curve.
        /// </summary>
        [DataMember(IsRequired = false)]
        [ProtoMember(5, IsPacked = true)]
        public IList<int> SyncCountList
        {
            get { return syncCountList; }
            set { Set(ref syncCountList, value); }
        }

        /// <summary>
        /// Stores the status field in the firmware implementation of "Run Length Encoding"
        /// </summary>
        private IList<uint> statusList = new List<uint>();

        /// <summary>
        /// Stores the sample list
        /// </summary>
        private IList<float> dataList = new List<float>();

        /// <summary>
        /// Stores the timestamp basis, which starts a chain of timestamp offsets
        /// </summary>
        private IList<long> timestampList = new List<long>();

        /// <summary>
        /// Stores the rack status value which relates to the setpoint status of the IC connection; the rack struct inside.
        /// </summary>
        private IList<uint> rackStatusList = new List<uint>();

        /// <summary>
        /// Stores an S500 sync counter, if it exists
        /// </summary>
        private IList<int> syncCountList = new List<int>();

        public FastTrendData(Guid id, IList<NormevexValue> valueList)
        {
            Id = id;
            foreach (var value in valueList)
            {
                if (value.IsNotNull())
                {
                    DataList.Add((float)value.DataValue);
                    StatusList.Add(value.Status);
                    // Like Create, this converts to UTC first, so local times are stored
                    // as UTC.
                    TimestampList.Add(ToFirmwareTime(value.TimeValue));
                }
            }
        }

        public FastTrendData()
        {
        }

        public IList<IFastTrend> Add(IList<NormevexValue> orderedValues, IFileTimeHelper fileTimeHelper)
        {
            foreach (var value in orderedValues)
            {
                // Values are appended with no ordering check or interval split, and the list
                // always holds only this record.
                this.dataList.Add((float)value.DataValue);
                this.statusList.Add(value.Status);
                this.timestampList.Add(ToFirmwareTime(value.TimeValue));
            }

            return new List<IFastTrend>() { this };
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<FastTrendData>(this);
        }

        public override string ToString()
        {
            return this.Id.ToString() + ", Count: " + this.DataList.Count.ToString();
        }

        public IEnumerable<NormevexValue> GetAll()
        {
            var result = new List<NormevexValue>(dataList.Count);

            for (int ii = 0; ii < dataList.Count; ii++)
            {
                result.Add(new NormevexValue(BaseTime.AddTicks(timestampList[ii]), dataList[ii], statusList[ii]));
            }

            return result;
        }

        public IList<NormevexValue> GetRange(DateTime startTime, DateTime endTime, DataRetrievalAlgorithm algorithm, float excDev, ref NormevexValue lastSample, int maxSamples)
        {
            var result = new List<NormevexValue>();

            // let's include the last known good sample if we have one
            bool gapIndicator = false;
            for (int ii = 0; ii < dataList.Count; ii++)
            {
                DateTime timeValue = BaseTime.AddTicks(timestampList[ii]);
                NormevexValue sample = new NormevexValue(timeValue, dataList[ii], statusList[ii]);

                if (timeValue >= startTime)
                {
                    if (gapIndicator)
                    {
                        // The sample just before the range is added once as a lead-in. Because
                        // lastSample is overwritten on every pass, a lastSample passed in from a
                        // previous record is only used when the range starts before this record.
                        result.Add(lastSample);
                        gapIndicator = false;
                    }

                    if (timeValue >= startTime && timeValue <= endTime)
                    {
                        result.Add(sample);
                    }
                    else
                    {
                        if (timeValue > endTime)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    gapIndicator = true;
                }

                lastSample = sample;
            }
            return result;
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public int Count
        {
            get { return this.dataList.Count; }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public long Duration
        {
            get 
            {
                long result = 0;
                // At least two timestamps are needed; one sample has a duration of zero.
                if (timestampList.IsNotNull() && timestampList.Count > 1)
                {
                    long first = timestampList.First();
                    result = timestampList.Last() - first;
                }
                return result;
            }
        }
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public long TimestampBase
        {
            get
            {
                long result = 0;
                if (timestampList.IsNotNull() && timestampList.Count > 0)
                {
                    result = timestampList.First();
                }
                return result;
            }
        }

        public NormevexValue GetFirst()
        {
            if (dataList.Count <= 0)
            {
                return null;
            }
            return new NormevexValue(BaseTime.AddTicks(this.timestampList[0]), this.dataList[0], this.statusList[0]);
        }

        public NormevexValue GetLast()
        {
            NormevexValue result = null;
            if (dataList.Count > 0)
            {
                int index = dataList.Count - 1;
                result = new NormevexValue(BaseTime.AddTicks(timestampList[index]), dataList[index], this.statusList[index]);
            }
            return result;
        }

        public static Tuple<NormevexValue, NormevexValue, NormevexValue> FindPreviousNext(DateTime queryTime, IFastTrend ft)
        {
            queryTime = queryTime.ToUniversalTime();
            IEnumerable<NormevexValue> allPoints = ft.GetAll();

            NormevexValue previous = null, first = null, next = null;

            foreach (var point in allPoints)
            {
                // The first point at or after the query time counts as next, so an exact match is
                // next, not previous.
                if (point.TimeValue >= queryTime)
                {
                    next = point;
                    break;
                }

                // Item1 is the point two before next, not the first point in the record.
                first = previous;
                previous = point;
            }

            return Tuple.Create(first, previous, next);
        }

        /// <summary>
        /// Retrieves a specific NormevexValue from the FastTrendData, using the interpolation tolerance to decide whether to interpolate.
        /// </summary>
        /// <param name="queryTime">The time for which data is to be retrieved</param>
        /// <param name="interpolationToleranceSeconds">The duration That data may be interpolated from neighbouring values.</param>
        /// <returns>A valid NormevexValue, or null</returns>
        public NormevexValue GetValueAtTime(DateTime queryTime, int interpolationToleranceSeconds)
        {
            NormevexValue result = null;
            var utcValue = queryTime.ToUniversalTime();
            TimeSpan window = new TimeSpan(0, 0, interpolationToleranceSeconds + 1);

            long timestampValue = utcValue.Subtract(BaseTime).Ticks;
            if (timestampList.Count > 0  &&
                timestampValue > timestampList[0] - window.Ticks &&
                timestampValue < timestampList[timestampList.Count - 1] + TimeSpan.TicksPerMillisecond)
            {
                var previousNext = FindPreviousNext(utcValue, this);
                var previous = previousNext.Item2;
                var next = previousNext.Item3;

                if (next != null && previous != null && next.TimeValue - previous.TimeValue <= window)
                {
                    result = PointInterpolater.Interpolate(previous, next, utcValue);
                }

                if (result == null)
                {
                    // Here previous is preferred over next, whatever the distance to previous;
                    // next is used only when there is no earlier sample and it lies within the
                    // window.
                    if (previous != null)
                    {
                        result = previous;
                    }
                    else if (next != null && next.TimeValue - utcValue <= window)
                    {
                        result = new NormevexValue(utcValue, next.DataValue, next.Status);
                    }
                }
            }
            return result;
        }

        public DateTime GetRecordTime(bool isLatest)
        {
            // An empty record returns the opposite extreme, so it never wins a latest or earliest
            // comparison.
            DateTime recordTime = isLatest ? DateTime.MinValue : DateTime.MaxValue;
            if (timestampList.Any())
            {
                DateTime value = BaseTime;
                recordTime = value.AddTicks(isLatest ? timestampList.Last() : timestampList.First());
            }

            return recordTime;
        }
    }
}
