// Stand-in for the PI AF SDK time types (OSIsoft.AF.Time): only the members this project calls.
// Written from its callers.
using System;
using System.Globalization;

namespace OSIsoft.AF.Time
{
    /// <summary>A point in time, held as UTC.</summary>
    [Serializable]
    public struct AFTime : IComparable<AFTime>, IComparable, IEquatable<AFTime>
    {
        private readonly long utcTicks;
        private readonly bool set;

        public AFTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
            {
                time = time.ToUniversalTime();
            }

            utcTicks = time.Ticks;
            set = true;
        }

        /// <summary>UTC ticks.</summary>
        public AFTime(long utcTicks)
        {
            this.utcTicks = Math.Max(DateTime.MinValue.Ticks, Math.Min(DateTime.MaxValue.Ticks, utcTicks));
            set = true;
        }

        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public AFTime(double secondsSince1970)
            : this(Epoch.AddTicks((long)(secondsSince1970 * TimeSpan.TicksPerSecond)))
        {
        }

        /// <summary>Parses "*", "*-1d", "t", "y", "today+2h", absolute dates and offsets.</summary>
        public AFTime(string time)
            : this(Parse(time, DateTime.UtcNow))
        {
        }

        public AFTime(object time)
            : this(FromObject(time))
        {
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static AFTime Now => new AFTime(DateTime.UtcNow);

        public static AFTime MinValue => new AFTime(Epoch);

        public static AFTime MaxValue => new AFTime(new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc));

        public DateTime UtcTime => set ? new DateTime(utcTicks, DateTimeKind.Utc) : Epoch;

        public DateTime LocalTime => UtcTime.ToLocalTime();

        public bool IsEmpty => !set;

        public static bool TryParse(string input, out AFTime result)
        {
            try
            {
                result = new AFTime(Parse(input, DateTime.UtcNow));
                return true;
            }
            catch (FormatException)
            {
                result = default(AFTime);
                return false;
            }
        }

        private static DateTime FromObject(object time)
        {
            switch (time)
            {
                case null: return Epoch;
                case AFTime t: return t.UtcTime;
                case DateTime d: return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
                case DateTimeOffset o: return o.UtcDateTime;
                case string s: return Parse(s, DateTime.UtcNow);
                case long l: return new DateTime(l, DateTimeKind.Utc);
                default: return Epoch.AddTicks((long)(Convert.ToDouble(time, CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
            }
        }

        /// <summary>
        /// Relative forms: a base ("*" = now, "t"/"today" = local midnight, "y"/"yesterday")
        /// followed by any number of +/- offsets such as "-1d", "+2h", "-30m", "-10s".
        /// Anything else is parsed as a date; a date with no zone is read as local time.
        /// </summary>
        internal static DateTime Parse(string input, DateTime utcNow)
        {
            if (input == null)
            {
                throw new FormatException("AFTime: null string");
            }

            var text = input.Trim();
            if (text.Length == 0)
            {
                throw new FormatException("AFTime: empty string");
            }

            DateTime baseTime;
            string rest;
            var lower = text.ToLowerInvariant();
            if (lower.StartsWith("*"))
            {
                baseTime = utcNow;
                rest = text.Substring(1);
            }
            else if (lower.StartsWith("today"))
            {
                baseTime = DateTime.Today.ToUniversalTime();
                rest = text.Substring(5);
            }
            else if (lower.StartsWith("yesterday"))
            {
                baseTime = DateTime.Today.AddDays(-1).ToUniversalTime();
                rest = text.Substring(9);
            }
            else if (lower == "t" || lower.StartsWith("t+") || lower.StartsWith("t-"))
            {
                baseTime = DateTime.Today.ToUniversalTime();
                rest = text.Substring(1);
            }
            else if (lower == "y" || lower.StartsWith("y+") || lower.StartsWith("y-"))
            {
                baseTime = DateTime.Today.AddDays(-1).ToUniversalTime();
                rest = text.Substring(1);
            }
            else if (lower[0] == '+' || lower[0] == '-')
            {
                baseTime = utcNow;
                rest = text;
            }
            else
            {
                DateTime parsed;
                if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out parsed)
                    || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out parsed))
                {
                    return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                }

                throw new FormatException("AFTime: cannot parse '" + input + "'");
            }

            rest = rest.Replace(" ", string.Empty);
            var result = baseTime;
            var i = 0;
            while (i < rest.Length)
            {
                var sign = rest[i] == '-' ? -1 : rest[i] == '+' ? 1 : 0;
                if (sign == 0)
                {
                    throw new FormatException("AFTime: cannot parse '" + input + "'");
                }

                i++;
                var start = i;
                while (i < rest.Length && (char.IsDigit(rest[i]) || rest[i] == '.'))
                {
                    i++;
                }

                var amount = start == i ? 1.0 : double.Parse(rest.Substring(start, i - start), CultureInfo.InvariantCulture);
                var unitStart = i;
                while (i < rest.Length && char.IsLetter(rest[i]))
                {
                    i++;
                }

                result = result.Add(AFTimeSpan.UnitToTimeSpan(rest.Substring(unitStart, i - unitStart), sign * amount));
            }

            return result;
        }

        public static explicit operator DateTime(AFTime time)
        {
            return time.UtcTime;
        }

        public static implicit operator AFTime(DateTime time)
        {
            return new AFTime(time);
        }

        public static bool operator ==(AFTime a, AFTime b) => a.UtcTime.Ticks == b.UtcTime.Ticks;

        public static bool operator !=(AFTime a, AFTime b) => !(a == b);

        public static bool operator <(AFTime a, AFTime b) => a.UtcTime < b.UtcTime;

        public static bool operator >(AFTime a, AFTime b) => a.UtcTime > b.UtcTime;

        public static bool operator <=(AFTime a, AFTime b) => a.UtcTime <= b.UtcTime;

        public static bool operator >=(AFTime a, AFTime b) => a.UtcTime >= b.UtcTime;

        public static AFTime operator +(AFTime a, TimeSpan b) => new AFTime(a.UtcTime + b);

        public static AFTime operator -(AFTime a, TimeSpan b) => new AFTime(a.UtcTime - b);

        public static TimeSpan operator -(AFTime a, AFTime b) => a.UtcTime - b.UtcTime;

        public int CompareTo(AFTime other) => UtcTime.CompareTo(other.UtcTime);

        public int CompareTo(object obj) => obj is AFTime t ? CompareTo(t) : 1;

        public bool Equals(AFTime other) => this == other;

        public override bool Equals(object obj) => obj is AFTime t && this == t;

        public override int GetHashCode() => UtcTime.GetHashCode();

        public override string ToString() => LocalTime.ToString(CultureInfo.CurrentCulture);

        public string ToString(string format) => LocalTime.ToString(format, CultureInfo.CurrentCulture);

        public string ToString(string format, IFormatProvider provider) => LocalTime.ToString(format, provider);
    }

    /// <summary>A start and end time.</summary>
    [Serializable]
    public struct AFTimeRange
    {
        public AFTimeRange(AFTime startTime, AFTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public AFTime StartTime { get; set; }

        public AFTime EndTime { get; set; }

        public TimeSpan Span => EndTime.UtcTime - StartTime.UtcTime;

        public bool IsEmpty => StartTime.IsEmpty && EndTime.IsEmpty;

        public override string ToString() => StartTime + " - " + EndTime;
    }

    /// <summary>A time interval with a calendar unit ("1d", "10m", "-2h").</summary>
    [Serializable]
    public struct AFTimeSpan
    {
        private readonly TimeSpan span;

        public AFTimeSpan(TimeSpan span)
        {
            this.span = span;
        }

        internal static TimeSpan UnitToTimeSpan(string unit, double amount)
        {
            switch ((unit ?? string.Empty).ToLowerInvariant())
            {
                case "": 
                case "s":
                case "sec":
                case "second":
                case "seconds":
                    return TimeSpan.FromSeconds(amount);
                case "ms":
                    return TimeSpan.FromMilliseconds(amount);
                case "m":
                case "min":
                case "minute":
                case "minutes":
                    return TimeSpan.FromMinutes(amount);
                case "h":
                case "hr":
                case "hour":
                case "hours":
                    return TimeSpan.FromHours(amount);
                case "d":
                case "day":
                case "days":
                    return TimeSpan.FromDays(amount);
                case "w":
                case "week":
                case "weeks":
                    return TimeSpan.FromDays(7 * amount);
                case "mo":
                case "month":
                case "months":
                    return TimeSpan.FromDays(30 * amount);
                case "y":
                case "year":
                case "years":
                    return TimeSpan.FromDays(365 * amount);
                default:
                    throw new FormatException("Unknown time unit '" + unit + "'");
            }
        }

        public static implicit operator TimeSpan(AFTimeSpan s) => s.span;

        public override string ToString() => span.TotalSeconds.ToString(CultureInfo.InvariantCulture) + "s";
    }
}
