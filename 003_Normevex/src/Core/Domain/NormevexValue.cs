/*
 * Holds one timestamped sample (time, value, status word) with an optional Description record,
 * serialized through protobuf member numbers 1 to 4 and data-contract attributes. The marker flags
 * are not stored separately. Each one is derived from a reserved DataValue, so setting a flag
 * overwrites the value. AddTimeOffset shifts the sample's time together with any event or
 * reference-data times inside Description. The two conversion methods compute the offset from
 * TimeValue's own Kind and then delegate to it.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using System;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
	[Serializable]
	[ProtoContract]
    [DataContract]
    public class NormevexValue
    {
        /// <summary>
        /// Leaves TimeValue at DateTime.MinValue and every other member at its default.
        /// </summary>
        public NormevexValue()
        {


        }

        public NormevexValue( DateTime timeValue, double dataValue, uint status )
        {
            // Assigns the backing field directly, so TimeAndModeSetting.ReconcileDateTime is not
            // applied here, unlike assignments through the TimeValue property.
            this.timeValue = timeValue;
            this.DataValue = dataValue;
            this.Status = status;
        }

        public NormevexValue( DateTime timeValue, double dataValue, uint status, bool isPhaseTrigger = false )
        {
            this.timeValue = timeValue;
            // When isPhaseTrigger is true, the given dataValue is discarded and replaced by the
            // marker value that IsPhaseTrigger tests for.
            this.DataValue = isPhaseTrigger ? -1234567.0 : dataValue;
            this.Status = status;
        }

        DateTime timeValue = DateTime.MinValue;
        [ProtoMember( 1 )]
        public DateTime TimeValue
        {
            get
            {
                return timeValue;                
            }
            set
            {
                // Every assignment through the property goes through ReconcileDateTime, and the
                // stored time is whatever that call returns.
                timeValue = TimeAndModeSetting.ReconcileDateTime( value );
            }
        }

        [ProtoMember( 2 )]
        public double DataValue { get; set; }
        [ProtoMember( 3 )]
        public uint Status { get; set; }

        /// <summary>
        /// Value indicating that the trigger has moved from one phase setting to another.
        /// </summary>
        [ProtoIgnore]
        public bool IsPhaseTrigger { get { return DataValue == -1234567.0; } set { if (value) DataValue = -1234567.0; } }

        /// <summary>
        /// Value indicating that the sample of waveform information at this point in the history is the beginning of a waveform record.
        /// </summary>
        [ProtoIgnore]
        public bool IsWaveformStart { get { return DataValue == 810000.0; } set { if (value) DataValue = 810000.0; } }

        /// <summary>
        /// Value indicating that the sample of waveform information at this point in the history is the end of a waveform record.
        /// </summary>
        [ProtoIgnore]
        public bool IsWaveformEnd { get { return DataValue == 810001.0; } set { if (value) DataValue = 810001.0; } }

        [ProtoMember( 4 )]
        public Record Description { get; set; }
        public bool IsValid()
        {
            // The sample is valid only when the bit with mask 2 is set in Status: for example,
            // Status 3 is valid and Status 4 is not.
            return ( ( this.Status & 2u ) != 0u );
        }
        public override string ToString()
        {
            // Shows only the time of day on a 24-hour clock to a ten-thousandth of a second, and
            // leaves out the date.
            return DataValue + " | " + this.TimeValue.ToString( "HH:mm:ss.ffff" ) + " | S: " + Status;
        }

        public NormevexValue ConvertToUniversalTime()
        {
            // The offset is the difference between TimeValue and its converted form: for a local
            // time at UTC+2, 12:00 converts to 10:00, which gives an offset of minus two hours.
            var timeOffset = this.TimeValue.ToUniversalTime() - this.TimeValue;
            return AddTimeOffset( timeOffset, DateTimeKind.Utc );
        }

        public NormevexValue ConvertToLocalTime()
        {            
            var timeOffset = this.TimeValue.ToLocalTime() - this.TimeValue;            
            return AddTimeOffset( timeOffset, DateTimeKind.Local );
        }

        public NormevexValue AddTimeOffset( TimeSpan timeOffset, DateTimeKind kind )
        {
            // No copy is made, so the method changes this instance and the Description object it
            // references, then returns this instance.
            NormevexValue value = this;
            var sameKind = ( value.TimeValue.Kind == kind );
            // A value that already has the target Kind is returned untouched, so repeated
            // conversions do not shift the time twice.
            if ( sameKind )
            {
                return value;
            }
            value.TimeValue = DateTime.SpecifyKind( value.TimeValue + timeOffset, kind );
            if ( value.Description != null )
            {
                // Only these two Description types carry times. Their three timestamps move by the
                // same offset and take the same Kind, so they stay aligned with TimeValue; any
                // other Description is left as it is.
                var cmsEvent = value.Description as CmsEventRecordView;
                if ( cmsEvent != null )
                {
                    cmsEvent.Event.CursorTime = DateTime.SpecifyKind( cmsEvent.Event.CursorTime + timeOffset, kind );
                    cmsEvent.Event.StartTime = DateTime.SpecifyKind( cmsEvent.Event.StartTime + timeOffset, kind );
                    cmsEvent.Event.EndTime = DateTime.SpecifyKind( cmsEvent.Event.EndTime + timeOffset, kind );
                }
                else
                {
                    var refData = value.Description as ReferenceData;
                    if ( refData != null )
                    {
                        refData.DynamicTimestamp = DateTime.SpecifyKind( refData.DynamicTimestamp + timeOffset, kind );
                        refData.TimeRangeStart = DateTime.SpecifyKind( refData.TimeRangeStart + timeOffset, kind );
                        refData.TimeRangeEnd = DateTime.SpecifyKind( refData.TimeRangeEnd + timeOffset, kind );
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// False for any of the three marker values, so callers can tell these samples apart from
        /// measured data.
        /// </summary>
        public bool IsPhysicalValue { get { return !( IsWaveformStart || IsWaveformEnd || IsPhaseTrigger ); } }
    }
}
