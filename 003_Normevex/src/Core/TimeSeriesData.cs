using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ProtoBuf;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain;
using Setpoint.Core.Client.Helpers;

namespace Normevex.Core
{
    /// <summary>
    /// TimeSeriesData
    /// </summary>
    [Serializable()]
    [ProtoContract()]
    [DataContract]
    public sealed class TimeSeriesData : Identity, IEquatable<TimeSeriesData>
    {
        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public TimeSeriesData()
        {
            // The value is computed on first read of TimeSeriesDynamicTimestamp and then cached
            // for the life of the object, so later changes to Points or RequestedTimestamp are not
            // reflected.
            timeSeriesDynamicTimestamp = new Lazy<DateTime>(GetTimeRange);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Identity</param>
        /// <param name="timeRange">Time Range</param>
        /// <param name="dynamicTimestamp">Timestamp</param>
        public TimeSeriesData(CacheId id, Range<DateTime> timeRange,
                              DateTime dynamicTimestamp) : this()
        {
            // Copies all five identity fields from the cache key; these are the same fields used
            // by Equals, GetHashCode and GetId.
            Id = id.Id;
            AssociatedId = id.AssociatedId;
            RelationshipTypeID = id.RelationshipTypeId;
            RelationshipOrder = id.RelationshipOrder;
            Attribute = id.Attribute;

            DataType = TimeSeriesType.Element;
            // Each instance starts with its own empty list and cleared flags.
            Points = new List<NormevexValue>();
            RequestedTimeRange = timeRange;
            RequestedTimestamp = dynamicTimestamp;
            ClearData = false;
            NotOKData = false;
            MissingData = false;
            Error = string.Empty;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="relationship">Relationship</param>
        /// <param name="timeRange">Time Range</param>
        /// <param name="dynamicTimeStamp">Timestamp</param>
        public TimeSeriesData(Relationship relationship,
                              Range<DateTime> timeRange,
                              DateTime dynamicTimeStamp)
            : this(new CacheId(relationship), timeRange, dynamicTimeStamp)
        {
        }

        /// <summary> Convert to UTC </summary>
        public void ToUtc()
        {
            ConvertTime(DateTimeKind.Utc);
        }

        /// <summary>  Convert to local </summary>
        public void ConvertToLocalTime()
        {
            ConvertTime(DateTimeKind.Local);
        }

        /// <summary> Convert </summary>
        /// <param name="kind">DateTimeKind</param>
        private void ConvertTime(DateTimeKind kind)
        {
            // The Points getter never returns null, so this early return cannot trigger through
            // the getter.
            if (Points == null)
            {
                return;
            }
            // Replaces the list with the converted result, so callers holding the previous list
            // reference do not see the converted times.
            Points = Points.ConvertTime(kind);

            // The requested window and timestamp are converted to the same kind as the points.
            if (kind == DateTimeKind.Local)
            {
                RequestedEnd = RequestedEnd.ToLocalTime();
                RequestedStart = RequestedStart.ToLocalTime();
                RequestedTimestamp = RequestedTimestamp.ToLocalTime();
            }
            else if (kind == DateTimeKind.Utc)
            {
                RequestedEnd = RequestedEnd.ToUniversalTime();
                RequestedStart = RequestedStart.ToUniversalTime();
                RequestedTimestamp = RequestedTimestamp.ToUniversalTime();
            }
        }

        #endregion

        #region Interface Methods

        /// <summary>
        /// Data Type
        /// </summary>
        [ProtoMember(1)]
        public TimeSeriesType DataType { get; set; }

        /// <summary>
        /// Data points
        /// </summary>
        [ProtoMember(2)]
        public IList<NormevexValue> Points
        {
            // Creates an empty list on first read, including after a null was assigned or after
            // deserialization that carried no points.
            get { return points ?? (points = new List<NormevexValue>()); }
            set { points = value; }
        }

        /// <summary>
        /// Time Range
        /// </summary>
        [ProtoIgnore]
        public Range<DateTime> RequestedTimeRange
        {
            // Builds a new range from the stored bounds on each read, so changing the returned
            // range does not alter this object.
            get { return new Range<DateTime>(RequestedStart, RequestedEnd); }
            set
            {
                RequestedStart = value.Start;
                RequestedEnd = value.End;
            }
        }

        /// <summary>
        /// Requested start time
        /// </summary>
        [ProtoMember(3)]
        public DateTime RequestedStart
        {
            get { return requestedStart; }
            set
            {
                // Every assigned value passes through ReconcileDateTime, including values set by
                // deserialization and by the time conversion above.
                value = TimeAndModeSetting.ReconcileDateTime(value);
                requestedStart = value;
            }
        }

        /// <summary>
        /// Requested end time
        /// </summary>
        [ProtoMember(4)]
        public DateTime RequestedEnd
        {
            get { return requestedEnd; }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                requestedEnd = value;
            }
        }

        /// <summary>
        /// Actual timestamp.
        /// </summary>
        [ProtoMember(5)]
        public DateTime RequestedTimestamp
        {
            get { return requestedTimestamp; }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                requestedTimestamp = value;
            }
        }

        /// <summary>
        /// Calculated timestamp for a time series.
        /// </summary>
        [ProtoIgnore]
        public DateTime TimeSeriesDynamicTimestamp
        {
            get { return timeSeriesDynamicTimestamp.Value; }
        }

        /// <summary>
        /// Gets the time stamp
        /// </summary>
        private DateTime GetTimeRange()
        {
            if (Points == null)
            {
                return RequestedTimestamp;
            }

            // Takes the time of the first non-null point in list order, not the earliest time;
            // with no non-null points it falls back to RequestedTimestamp.
            return Points.FirstOrDefault(v => v != null)?.TimeValue
                    ?? RequestedTimestamp;
        }

        /// <summary> Gets the value range for this data item </summary>
        /// <returns> The range. </returns>
        public Interval GetDataRange()
        {
            // Null entries are dropped first so an all-null list yields the (0, 0) interval
            // instead of reaching GetValueRange.
            List<NormevexValue> workingList = Points.Where(v => v != null).ToList();

            // Only the empty check uses every non-null point; the range itself is taken over
            // physical values only, so a list with no physical values still reaches GetValueRange.
            return !workingList.Any() ? new Interval(0, 0)
                       : workingList.Where(v => v.IsPhysicalValue).GetValueRange(v => v.DataValue);
        }

        /// <summary>
        /// flag indicating that the data should be cleared
        /// </summary>
        [ProtoMember(6)]
        public bool ClearData { get; set; }

        /// <summary>
        /// flag indicating that all the points are null.
        /// </summary>
        [ProtoIgnore]
        public bool NoData
        {
            // True for an empty list as well as for a list holding only nulls.
            get { return Points.All(v => v == null); }
        }

        /// <summary>
        /// flag indicating that the data quality is not "EU_Good"
        /// </summary>
        [ProtoMember(7)]
        public bool NotOKData { get; set; }

        /// <summary>
        /// Component Relationship Id
        /// </summary>
        [ProtoMember(8)]
        public Guid Id { get; set; }

        /// <summary>
        /// Point/measurement location Id
        /// </summary>
        [ProtoMember(9)]
        public Guid AssociatedId { get; set; }

        /// <summary>
        /// Error message related to data
        /// </summary>
        [ProtoMember(10)]
        public string Error { get; set; }

        /// <summary>
        /// Relationship type ID
        /// </summary>
        [ProtoMember(11)]
        public Guid RelationshipTypeID { get; set; }

        /// <summary>
        /// Relationship Order
        /// </summary>
        [ProtoMember(12)]
        public int RelationshipOrder { get; set; }

        /// <summary>
        /// Attribute
        /// </summary>
        [ProtoMember(13)]
        public string Attribute { get; set; }

        /// <summary>
        /// Whether the data below was not available from the data source.
        /// </summary>
        [ProtoMember(14)]
        public bool MissingData { get; set; }

        /// <summary> Equality check.</summary>
        /// <param name="other"> The other.</param>
        /// <returns> True if equal.</returns>
        public bool Equals(TimeSeriesData other)
        {
            if(ReferenceEquals(other, null))
                return false;

            // Equality is by identity only: the points, the requested times, the flags and Error
            // are not compared.
            return ReferenceEquals(this, other) ||
                   (Id.Equals(other.Id) &&
                   AssociatedId.Equals(other.AssociatedId) &&
                   RelationshipTypeID.Equals(other.RelationshipTypeID) &&
                   RelationshipOrder == other.RelationshipOrder &&
                   string.Equals(Attribute, other.Attribute, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary> Equality check.</summary>
        /// <param name="obj"> The obj.</param>
        /// <returns> True if equal.</returns>
        public override bool Equals(object obj)
        {
            // Casting a non-TimeSeriesData object gives null, which the typed Equals turns into
            // false.
            return ReferenceEquals(this, obj) || Equals(obj as TimeSeriesData);
        }

        /// <summary>
        /// Gets the composite object hash code.
        /// </summary>
        /// <returns>Composite object hash code.</returns>
        public override int GetHashCode()
        {
            // Multiplying by 397 and XOR-ing mixes each field in turn; wrap-around on overflow
            // only changes the hash value, not correctness.
            unchecked // Overflow is fine, just wrap
            {
                var hashCode = Id.GetHashCode();
                hashCode = (hashCode * 397) ^ AssociatedId.GetHashCode();
                hashCode = (hashCode*397) ^ RelationshipTypeID.GetHashCode();
                hashCode = (hashCode*397) ^ RelationshipOrder;
                // A null Attribute contributes 0, which matches Equals treating two null
                // attributes as equal.
                hashCode = (hashCode*397) ^ 
                           (Attribute != null 
                                ? StringComparer.OrdinalIgnoreCase.GetHashCode(Attribute) 
                                : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="a">First TSD</param>
        /// <param name="b">Second TSD</param>
        /// <returns>True if equal</returns>
        public static bool operator ==(TimeSeriesData a, TimeSeriesData b)
        {
            // Two nulls are equal; a null left side never calls Equals, so no null dereference
            // occurs.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        /// <summary>
        /// Not equals operator
        /// </summary>
        /// <param name="a">First TSD</param>
        /// <param name="b">Second TSD</param>
        /// <returns>True if not equal</returns>
        public static bool operator !=(TimeSeriesData a, TimeSeriesData b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Same Id check
        /// </summary>
        /// <param name="rel">RElationship</param>
        /// <returns>True if the same</returns>
        public bool IsSameId(Relationship rel)
        {
            // The relationship maps onto this object as ChildId to Id, ParentId to AssociatedId,
            // TypeId to RelationshipTypeID, Order to RelationshipOrder and ChildSourceBase to
            // Attribute.
            return 
                rel.IsNotNull() &&
                (rel.ChildId == Id &&
                rel.TypeId == RelationshipTypeID &&
                rel.Order == RelationshipOrder &&
                rel.ParentId == AssociatedId &&
                string.Equals(rel.ChildSourceBase, Attribute, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Gets GetId from the data using the cacheID data memebers
        /// </summary>
        /// <returns>CacheId</returns>
        public CacheId GetId()
        {
            // Fields not held by this object are passed as empty strings.
            return new CacheId(Id, AssociatedId, Attribute, string.Empty, RelationshipTypeID, RelationshipOrder, "");
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Returns a string that represents this object.
        /// </summary>
        public override string ToString()
        {
            // Falls back to the raw GUID text when the relationship type has no English name in
            // the map.
            if (!DataReference.ReferenceEnglishMap.TryGetValue(RelationshipTypeID, out string type))
                type = RelationshipTypeID.ToString();

            string value = string.Empty;
            if (Points != null)
            {
                // Only the first point is shown, and only when it is not null; otherwise the text
                // stays empty.
                if(Points.Count > 0)
                {
                    if(Points[0] != null)
                    {
                        value = Points[0].ToString();
                    }
                }
            }

            return $"TSD ({type}, " +
                    $"Order: {(TimeSources)RelationshipOrder}, " +
                    $"First: {value}, " +
                    $"ClearData: {ClearData}, MissingData: {MissingData}, NoData: {NoData}, NotOKData: {NotOKData}, Points.Count: {Points.Count})";
        }

        #endregion
        #region Constants

        /// <summary>
        /// Startup constant for phase difference charts
        /// </summary>
        public const int StartupConstant = int.MinValue;

        /// <summary>
        /// Phase difference trigger value
        /// </summary>
        public const double PhaseTriggerConstant = -1234567d;

        /// <summary>
        /// Phase difference cut off range 
        /// </summary>
        public const double PhaseTriggerValueTolerance = 0.5d;

        public const int WaveformStartConstant = 810000;

        public const int WaveformEndConstant = 810001;

        public const int WaveformPushConstant = 810002;

        #endregion

        #region Variables

        /// <summary>
        /// The requested times start at DateTime.MinValue until a constructor or deserialization
        /// assigns them.
        /// </summary>
        private DateTime requestedStart = DateTime.MinValue;
        private DateTime requestedEnd = DateTime.MinValue;
        private DateTime requestedTimestamp = DateTime.MinValue;
        private readonly Lazy<DateTime> timeSeriesDynamicTimestamp;

        private IList<NormevexValue> points;

        #endregion
    }
}
