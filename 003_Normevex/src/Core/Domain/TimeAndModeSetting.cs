/*
 * Holds a time range, a current timestamp, a series mode and a time source as a serializable
 * record. All three DateTime setters pass values through ReconcileDateTime before they reach Set,
 * so values of Unspecified kind are stamped as UTC, while the MinValue and MaxValue sentinels pass
 * through unchanged. Clone copies the backing fields directly and so skips both the reconciliation
 * and Set.
 */
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    [Serializable]
    [ProtoContract]
    [DataContract]
    public class TimeAndModeSetting : Record
    {
        #region Backend Fields

        /// <summary>
        /// MinValue is the unset default, and it is one of the sentinels ReconcileDateTime leaves
        /// alone, so an unset field keeps Unspecified kind.
        /// </summary>
        private DateTime startRange = DateTime.MinValue;
        private DateTime endRange = DateTime.MinValue;
        private DateTime currentTimestamp = DateTime.MinValue;
        private TimeSeriesMode mode;
        private TimeSources timeSource;
        private string timeSourceName = string.Empty;
        #endregion

        #region Frontend API

        [DataMember]
        [ProtoMember(1)]
        public DateTime StartRange
        {
            get { return startRange; }
            // The value is reconciled before it reaches Set, so reading the property back can
            // report Utc kind for a value that was assigned as Unspecified.
            set { Set(ref startRange, ReconcileDateTime(value), "StartRange"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public DateTime EndRange
        {
            get { return endRange; }
            set { Set(ref endRange, ReconcileDateTime(value), "EndRange"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public DateTime CurrentTimestamp
        {
            get { return currentTimestamp; }
            set { Set(ref currentTimestamp, ReconcileDateTime(value), "CurrentTimestamp"); }
        }

        [DataMember]
        [ProtoMember(4)]
        public TimeSeriesMode Mode
        {
            get { return mode; }
            set { Set(ref mode, value); }
        }

        [DataMember]
        [ProtoMember(5)]
        public TimeSources TimeSource
        {
            get { return timeSource; }
            set { Set(ref timeSource, value); }
        }

        [DataMember]
        [ProtoMember(6)]
        public string TimeSourceName
        {
            get { return timeSourceName; }
            set { Set(ref timeSourceName, value); }
        }
        #endregion

        #region Transducer-specific Methods

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<TimeAndModeSetting>(this);
        }

        /// <summary>
        /// This function will reconcile the value passed in, in case
        /// the incoming value really should be in universal time (which would
        /// indicate that we had an error somewhere earlier in the chain).
        /// 
        /// For now, we'll force to universal.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime ReconcileDateTime(DateTime value)
        {
            // Only the Kind changes: SpecifyKind keeps the ticks, so an Unspecified 08:00 becomes
            // 08:00 Utc rather than being converted. Local and Utc values are returned as given.
            if (value.Kind == DateTimeKind.Unspecified)
            {
                if (value != DateTime.MinValue && value != DateTime.MaxValue) // special case for null time
                {
                    value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
                }
            }

            return value;
        }

        /// <summary>
        /// Copies Id and the six backing fields. The "as T" cast yields null when T is not
        /// compatible with TimeAndModeSetting.
        /// </summary>
        public override T Clone<T>()
        {
            return new TimeAndModeSetting
            {
                Id = Id,
                startRange = startRange,
                endRange = endRange,
                currentTimestamp = currentTimestamp,
                mode = mode,
                timeSource = timeSource,
                timeSourceName = timeSourceName
            } as T;
        }
        #endregion
    }
}
