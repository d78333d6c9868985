/*
 * Holds one measured sample: its timestamp, value, Y, size, speed and status bits, plus display
 * data. Create builds a sample and stores its time as seconds since a reference instant.
 * ActiveStatus and DataActiveStatus turn the Status bits into one translated label. GetXValue,
 * GetValue, GetXValueAsDouble and GetYValue pick a property by its name string, and any unknown
 * name falls back to a default property. The value 810000 or 810001 in Double marks a waveform
 * start or end.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using Normevex.Core.Extensions;

namespace Normevex.Core.Domain.CMS
{
    [Serializable]
    public class DataSample
    {
        public const string DangerStatus = "Danger";
        public const string AlertStatus = "Alert";
        public const string NotOkStatus = "Not_OK";
        public const string BelowMinimumAmplitudeStatus = "BelowMinimumAmplitude";
        public const string InvalidStatus = "Invalid";

        /// <summary>
        /// TimeOffset is current minus first in seconds, so first 10:00:00 and current 10:00:02.5
        /// give 2.5. It goes negative when current is earlier than first.
        /// </summary>
        public static DataSample Create (DateTime first, DateTime current, double value, uint status, double speed = 0, double size = 0, double y = 0, bool isPhaseTrigger = false, uint speedStatus = 0)
            => new DataSample (current, value) { 
                TimeOffset = (current - first).TotalSeconds, 
                Speed = speed, 
                SpeedStatus = speedStatus,
                Size = size,
                Y = y,
                IsPhaseTrigger = isPhaseTrigger,
                Status = status
            };

        /// <summary>
        /// Serialization skips this field. Held as a plain object (Transparent until set) so the
        /// sample loads where WPF is missing (the converters under Mono).
        /// </summary>
        [NonSerialized] private object dotColor;

        /// <summary>
        /// Prints only DateTime, Double, Speed and Y, comma separated.
        /// </summary>
        public override string ToString () => $"{DateTime}, {Double}, {Speed}, {Y}";

        public DataSample (DateTime dateTime, double d)
        {
            DateTime = dateTime;
            Double = d;
            IsPhaseTrigger = false;
        }

        public DataSample (DateTime dateTime, double d, double size)
        {
            DateTime = dateTime;
            Double = d;
            Size = size;
            IsPhaseTrigger = false;
        }

        public DateTime DateTime { get; set; }
        public bool IsPhaseTrigger { get; set; }
        public bool IsBlankDot { get; set; }
        public bool IsFabricated { get; set; }
        public double Double { get; set; }
        public double RawDouble { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Blank dots report null here, so a caller reading NullY gets no value while Y still holds
        /// its number.
        /// </summary>
        public double? NullY => IsBlankDot ? null : Y;
        public double RawY { get; set; }
        public double Size { get; set; }
        public double TimeOffset { get; set; }
        public double Speed { get; set; }
        public uint SpeedStatus { get; set; }
        public double Frequency { get; set; }

        /// <summary>
        /// Double itself carries the marker, so any real sample whose Double is exactly 810000 also
        /// reads as a waveform start. Setting false leaves Double as it is.
        /// </summary>
        public bool IsWaveformStart 
        { 
            get => Double == 810000;
            set 
            { 
                if (value)
                {
                    Double = 810000;
                }
            }
        }

        /// <summary>
        /// Same scheme as IsWaveformStart with 810001, so one sample can't be both a start and an
        /// end.
        /// </summary>
        public bool IsWaveformEnd
        {
            get => Double == 810001;
            set
            {
                if (value)
                {
                    Double = 810001;
                }
            }
        }

        public object Description { get; set; }
        public uint Status { get; set; }
        /// <summary>
        /// The getter falls back to the Transparent brush whenever the field is null, for example
        /// after deserialization.
        /// </summary>
        public Brush DotColor { get => (Brush)(dotColor ?? Brushes.Transparent); set => dotColor = value; }
        public string DataDotColor { get; set; }
        public ActiveStatusType ActiveStatusType { get; set; }
        public State State { get; set; }

        /// <summary>
        /// The checks run from most to least severe, and the first match wins. The Danger, Alert
        /// and Not_OK checks on channel flags count only when ActiveStatusType is ActiveStatus.
        /// Measurement flags count either way.
        /// </summary>
        public string ActiveStatus
        {
            get
            {
                var str = string.Empty;

                if ((ActiveStatusType == ActiveStatusType.ActiveStatus && Status.HasFlag(DataStatus.DataStatusChannelDanger))
                    || Status.HasFlag(DataStatus.MeasurementStatusDanger))
                    str = DangerStatus.Translate();
                else if ((ActiveStatusType == ActiveStatusType.ActiveStatus && Status.HasFlag(DataStatus.DataStatusChannelAlert))
                    || Status.HasFlag(DataStatus.MeasurementStatusAlert))
                    str = AlertStatus.Translate();
                else if ((ActiveStatusType == ActiveStatusType.ActiveStatus && Status.HasFlag(DataStatus.NotOK)))
                    str = NotOkStatus.Translate();
                else if (Status.HasFlag(DataStatus.BelowMinimumAmplitude))
                    str = BelowMinimumAmplitudeStatus.Translate();

                // This check runs after the chain, so a missing Valid bit replaces any label. For
                // example, MeasurementStatusAlert set with Valid clear gives the Invalid text.
                // With no flags matched and Valid set, the result stays empty.
                if (!Status.HasFlag(DataStatus.Valid))
                    str = InvalidStatus.Translate();

                return str;
            }
        }

        /// <summary>
        /// This label ignores ActiveStatusType, the channel flags and NotOK. Unlike ActiveStatus,
        /// Invalid is chosen only when none of the earlier flags matched.
        /// </summary>
        public string DataActiveStatus
        {
            get
            {
                var str = string.Empty;

                if (Status.HasFlag(DataStatus.MeasurementStatusDanger))
                    str = DangerStatus.Translate();
                else if (Status.HasFlag(DataStatus.MeasurementStatusAlert))
                    str = AlertStatus.Translate();
                else if (Status.HasFlag(DataStatus.BelowMinimumAmplitude))
                    str = BelowMinimumAmplitudeStatus.Translate();
                else if (!Status.HasFlag(DataStatus.Valid))
                    str = InvalidStatus.Translate();

                return str;
            }
        }

        /// <summary>
        /// The waveform setters run after Double is copied and only ever write the value Double
        /// already holds, so the copy keeps Double unchanged.
        /// </summary>
        public DataSample Clone ()
        {
            return new DataSample (DateTime, Double)
            {
                Frequency = Frequency,
                Size = Size,
                Speed = Speed,
                Y = Y,
                IsFabricated = IsFabricated,
                Status = Status,
                IsBlankDot = IsBlankDot,
                TimeOffset = TimeOffset,
                SpeedStatus = SpeedStatus,
                State = State,
                DataDotColor = DataDotColor,
                Description = Description,
                ActiveStatusType = ActiveStatusType,
                IsPhaseTrigger = IsPhaseTrigger,
                IsWaveformEnd = IsWaveformEnd,
                IsWaveformStart = IsWaveformStart,
                RawDouble = RawDouble,
                RawY = RawY
            };
        }

        /// <summary>
        /// Any name other than "Double" or "NullY", including null, returns Y.
        /// </summary>
        public double? GetYValue (string path)
        {
            switch (path)
            {
                case "Double":
                    return this.Double;
                case "NullY":
                    return this.NullY;
                default:
                    return this.Y;
            }
        }

        /// <summary>
        /// Any name not listed, including null, returns Double as a double-valued XValue.
        /// </summary>
        public XValue GetXValue (string path)
        {
            switch (path)
            {
                case "DateTime":
                    return new XValue (this.DateTime);
                case "Speed":
                    return new XValue(this.Speed);
                case "TimeOffset":
                    return new XValue (this.TimeOffset);
                case "Frequency":
                    return new XValue (this.Frequency);
                default:
                    return new XValue(this.Double);
            }
        }

        /// <summary>
        /// The X value at path, boxed: a DateTime for "DateTime", a double otherwise.
        /// </summary>
        public object GetValue(string path)
        {
            var value = GetXValue(path);
            return value.IsDateTime ? value.DateTimeValue : value.DoubleValue;
        }

        /// <summary>
        /// A date comes back as its Ticks count rather than seconds, so it is on a different scale
        /// from TimeOffset.
        /// </summary>
        public double GetXValueAsDouble(string path)
        {
            switch (path)
            {
                case "DateTime":
                    return this.DateTime.Ticks;
                case "Speed":
                    return this.Speed;
                case "TimeOffset":
                    return this.TimeOffset;
                case "Frequency":
                    return this.Frequency;
                default:
                    return this.Double;
            }
        }

        /// <summary>
        /// IsDateTime tells which of the two overlapping value fields was written and so which one
        /// should be read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public readonly struct XValue
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            public readonly bool IsDateTime;
            [System.Runtime.InteropServices.FieldOffset(1)]
            public readonly double DoubleValue;
            [System.Runtime.InteropServices.FieldOffset(1)]
            public readonly DateTime DateTimeValue;

            /// <summary>
            /// The readonly struct must set every field. The unused overlapping field is set first,
            /// so writing the real value last leaves that value in the shared bytes.
            /// </summary>
            public XValue (DateTime dateTimeValue)
            {
                DoubleValue = default;
                IsDateTime = true;
                DateTimeValue = dateTimeValue;
            }

            /// <summary>
            /// Same order as the DateTime constructor: the real value is written last.
            /// </summary>
            public XValue (double doubleValue)
            {
                DateTimeValue = default;
                IsDateTime = false;
                DoubleValue = doubleValue;
            }

            /// <summary>
            /// Boxes the field chosen by IsDateTime, just as GetValue does for a GetXValue result.
            /// </summary>
            public object ToObject()
            {
                if (IsDateTime)
                {
                    return DateTimeValue;
                }
                else
                {
                    return DoubleValue;
                }
            }
        }
    }
}
