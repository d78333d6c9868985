/*
 * Persists one chosen date or time display preset as a record and builds the translated,
 * sample-rendered choices a picker can offer. FormatType decides which preset family
 * FormatStringId points into: the short-date list or the long-time list on SystemRecord. The
 * static Preferred properties read the stored preferences back from the Preferences store and fall
 * back to fixed defaults. DefaultDateAndTimeSettings then copies those results onto SystemRecord
 * instances.
 */
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
    [DataContract, ProtoContract]
    public class DateTimeFormatPreference : Record
    {
        public enum DateTimeFormatType
        {
            RackDateFormat,
            RackTimeFormat
        }

        /// <summary>
        /// Raw int rather than DateTimeFormatType so it can be serialized and stored as a plain
        /// column; compared against the enum by casting.
        /// </summary>
        private int formatType;
        /// <summary>
        /// Index into SystemShortDateFormat or SystemLongTimeFormat depending on formatType,
        /// matching the integer value of the corresponding Rack enum.
        /// </summary>
        private int formatStringId;

        /// <summary>
        /// Each entry pairs the enum's integer with a label such as the translated enum name
        /// followed by a fixed sample moment rendered in that pattern, so users see what the format
        /// looks like.
        /// </summary>
        public IList<Tuple<int, string>> AvailableDateFormatStrings()
        {
            var list = new List<Tuple<int, string>>();

            var date = new DateTime(2022, 3, 14, 13, 59, 26);
            foreach (RackShortDateFormat format in Enum.GetValues(typeof(RackShortDateFormat)))
            {
                // The enum's integer doubles as the index into SystemShortDateFormat, so enum
                // values and that collection's order must stay aligned.
                var sFormatString = SystemRecord.SystemShortDateFormat[(int) format];
                var sFormat = format.ToString().Translate();
                // Rendered with the current culture, unlike the time list below which uses
                // MpsDateTimeCulture.
                var finalString = $"{sFormat} ({date.ToString(sFormatString)})";

                list.Add(Tuple.Create((int) format, finalString));
            }

            return list;
        }

        public IList<Tuple<int, string>> AvailableTimeFormatStrings()
        {
            var list = new List<Tuple<int, string>>();

            var date = new DateTime(2022, 3, 14, 13, 59, 26);
            foreach (RackLongTimeFormat format in Enum.GetValues(typeof(RackLongTimeFormat)))
            {
                var sFormatString = SystemRecord.SystemLongTimeFormat[(int) format];
                var sFormat = format.ToString().Translate();
                // An explicit culture is passed here, so separators and AM/PM designators come
                // from MpsDateTimeCulture rather than the thread culture.
                var finalString = $"{sFormat} ({date.ToString(sFormatString, SetpointDateTimeFormat.MpsDateTimeCulture)})";

                list.Add(Tuple.Create((int) format, finalString));
            }

            return list;
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<DateTimeFormatPreference>(this);
        }

        [DataMember, ProtoMember(1)]
        public int FormatType
        {
            get { return formatType; }
            set { Set(ref formatType, value); }
        }

        [IgnoreDataMember, SubSonicIgnore]
        public string FormatTypeString => Enum.GetName(typeof(DateTimeFormatType), FormatType).Translate();

        [DataMember, ProtoMember(2)]
        public int FormatStringId
        {
            get { return formatStringId; }
            set { Set(ref formatStringId, value); }
        }

        [IgnoreDataMember, SubSonicIgnore]
        public string FormatString 
        {
            get 
            {
                // Only RackDateFormat selects the date list; any other FormatType value, including
                // undefined ones, reads the long-time list.
                if (FormatType == (int)DateTimeFormatType.RackDateFormat)
                    return SystemRecord.SystemShortDateFormat[FormatStringId];

                return SystemRecord.SystemLongTimeFormat[FormatStringId];
            } 
        }

        [IgnoreDataMember, SubSonicIgnore]
        public IList<Tuple<int, string>> AvailableFormatStrings
        {
            get
            {
                // Only RackTimeFormat selects the time list; every other FormatType value falls
                // through to the date list.
                if (FormatType == (int)DateTimeFormatType.RackTimeFormat)
                    return AvailableTimeFormatStrings();

                return AvailableDateFormatStrings();
            }
        }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public static RackShortDateFormat PreferredShortDateFormat
        {
            get
            {
                // Fallback used when the store is closed or the lookup throws.
                var setting = RackShortDateFormat.ShortDateFormatTwoDay3Month4Year;
                try
                {
                    if (All.AllStores[Interfaces.Stores.Preferences].IsOpen)
                    {
                        // FirstOrDefault yields null when no date preference is stored, so reading
                        // FormatStringId throws and the catch keeps the default.
                        setting = (RackShortDateFormat)All.AllStores[Interfaces.Stores.Preferences].All(new DateTimeFormatPreference()).FirstOrDefault(x => x.FormatType == (int)DateTimeFormatType.RackDateFormat).FormatStringId;
                    }
                }
                catch (Exception e)
                {
                    e.Log("Failed to get preferred short date format");
                }

                return setting;
            }
        }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public static RackLongTimeFormat PreferredLongTimeFormat
        {
            get
            {
                var setting = RackLongTimeFormat.LongTimeFormat2HourMinuteSecond12;
                try
                {
                    if (All.AllStores[Interfaces.Stores.Preferences].IsOpen)
                    {
                        // Same lookup as PreferredShortDateFormat but filtered on RackTimeFormat;
                        // a missing record also ends in the catch with the default kept.
                        setting = (RackLongTimeFormat)All.AllStores[Interfaces.Stores.Preferences].All(new DateTimeFormatPreference()).FirstOrDefault(x => x.FormatType == (int)DateTimeFormatType.RackTimeFormat).FormatStringId;
                    }
                }
                catch (Exception e)
                {
                    e.Log("Failed to get preferred long time format");
                }
                return setting;
            }
        }

        /// <summary>
        /// Records that are not SystemRecord are skipped; each SystemRecord triggers fresh store
        /// lookups through both Preferred getters.
        /// </summary>
        public static void DefaultDateAndTimeSettings(IList<Record> records)
        {
            foreach (var systemRecord in records.OfType<SystemRecord>())
            {
                systemRecord.RackLongTimeFormat = PreferredLongTimeFormat;
                systemRecord.RackShortDateFormat = PreferredShortDateFormat;
            }
        }
    }
}
