/*
 * Trace holds the persisted settings for one displayed plot: unit, scale, colour, converter and
 * point references, carried through DataContract, protobuf member numbers and SubSonic attributes.
 * It also buffers the live samples shown for that plot. Batches go to UpdateData, which runs each
 * converter from the static DataConverterProvider under ConvertersLock. Pending samples wait in
 * NextSamples (a whole replacement) or AddSamples (an increment), and ActiveConverterSamples
 * selects whichever buffer is in use. UpdateUI merges them into DataSamples under the write side
 * of DataSamplesLock, rebuilds DotSamples, empties both buffers, records a NoData error and raises
 * notifications. Readers such as NoData, CurrentValue and GetEffectiveSamples take the read side
 * of that lock, so they cannot run on a thread that holds the write lock.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Media;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.CoreDisplay.Interfaces;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using Range = Normevex.Core.Client.Helpers.Range;
using Setpoint.Core.Extensions;

#endregion

namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// A trace is the final output entity that can be displayed. It contains meta information about:
    /// 
    /// Input: any combination of channels that are coming in
    /// Output:
    /// how to display a plot,
    /// how align the graph
    /// the name of the graph
    /// colour of the graph
    /// </summary>
    [Serializable, DataContract, ProtoContract]
    public sealed class Trace : Record, IParent, IAssetParent, IChild2, IChild3, INavigable, IScalable, INamed, IDescribed, INameId, IDisposable
    {
        #region Constructor

        /// <summary>
        /// Used by the serializers and by Clone. The sample collections, the lock, the brush and
        /// the sample map are not built here; their getters create them lazily on first access.
        /// </summary>
        public Trace()
        {

        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Loads this trace again from the given repository by Id. It then collects every
        /// Relationship whose ParentId equals that Id, so the branch is the trace record followed
        /// by the relationships it owns.
        /// </summary>
        public override IList<Record> GetBranch(IRepository repository)
        {
            var singleton = repository.Single<Trace>(Id);
            var branch = new List<Record> {singleton};
            var relationships = repository.All<Relationship>().Where(r => r.ParentId == Id).ToList();
            branch.Append(relationships);
            return branch;
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Static, so one provider serves every Trace in the process. Until it is assigned,
        /// Converters returns an empty list and UpdateData runs no converter at all.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore]
        public static IDataConverterProvider DataConverterProvider;

        /// <summary>
        /// When true, UpdateUI pads a full replacement batch with fabricated zero samples at both
        /// ends of TimeSeriesRange. The flag is also passed to ConditionInvalidDataUI when
        /// incremental samples are merged.
        /// </summary>
        private bool supportsNoData;

		/// <summary>
		/// Will show NoData if true
		/// </summary>
        [DataMember, ProtoMember(1)]
        public bool SupportsNoData
        {
            get { return supportsNoData; }
            set { supportsNoData = value; }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool HasSpeed
        {
            // A null Relationships list counts as no speed reference. Otherwise the result is true
            // as soon as any relationship's TypeId is a speed reference.
            get { return Relationships?.Any(r => DataReference.IsSpeedReference(r.TypeId)) ?? false; }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool HasSpeedAndNotShowOrders
        {
            get
            {
                // The result stays false unless the trace has a speed relationship and the x-axis
                // unit resolves to something other than Unit.OrdersId.
                var notShowOrders = false;
                if (HasSpeed && XScaleType.IsNotNull() && XScaleType.Unit.IsNotNull())
                {
                    notShowOrders = XScaleType.Unit.Id != Domain.Unit.OrdersId;
                }

                return notShowOrders;
            }
        }

        private Guid unitId = Guid.Empty;

        [DataMember, ProtoMember(2)]
        public Guid UnitId
        {
            get { return unitId; }
            set
            {
                // Set returns true only when the value actually differs. Assigning the same Guid
                // again therefore raises nothing for the dependent Unit property.
                if (Set(ref unitId, value))
                {
                    Change("Unit");
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore]
        public Unit Unit
        {
            // Resolved from Metadata.Store under the cache key "Unit". A failed lookup falls back
            // to Unit.Empty, so the getter never yields null. The setter only caches the object
            // and leaves UnitId unchanged.
            get { return Resolve(() => Metadata.Store.Single<Unit>(UnitId), "Unit") ?? Unit.Empty; }
            set { Cache(value, "Unit"); }
        }

        private int subUnitId;

        [DataMember, ProtoMember(3)]
        public int SubUnitId
        {
            get { return subUnitId; }
            set
            {
                // SubUnit and SubUnitName are both derived from this integer, so both are notified
                // whenever it changes.
                if (Set(ref subUnitId, value))
                {
                    Notify("SubUnit");
                    Notify("SubUnitName");
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public SubUnits SubUnit
        {
            // A plain cast with no range check. An integer that has no SubUnits name still
            // round-trips through SubUnit unchanged.
            get { return (SubUnits)SubUnitId; }
            set { SubUnitId = (int)value; }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string SubUnitName
        {
            get
            {
                // SubUnits.None yields an empty string. Any other value is turned into its name
                // and passed through Translate.
                if (SubUnit != Domain.SubUnits.None)
                {
                    return SubUnit.Name().Translate();
                }

                return string.Empty;
            }
        }

        private bool isReversed;

        [DataMember, ProtoMember(5)]
        public bool IsReversed
        {
            get { return isReversed; }
            set { isReversed = value; }
        }

        private string xPath = string.Empty;

        [DataMember, ProtoMember(6)]
        public string XPath
        {
            get { return xPath; }
            set { Set(ref xPath, value, "XPath"); }
        }

        private string yPath = string.Empty;

        [DataMember, ProtoMember(7)]
        public string YPath
        {
            get { return yPath; }
            set { Set(ref yPath, value, "YPath"); }
        }

        private Guid xScaleTypeId = Guid.Empty;

        /// <summary>
        /// The foreign key points into the Preferences store and is checked only at design
        /// validation. XScaleType resolves it from that same store.
        /// </summary>
        [DataMember, ProtoMember(8), ForeignKey(typeof(ScaleType), Store = Stores.Preferences, Where = ValidationIn.Design)]
        public Guid XScaleTypeId
        {
            get { return xScaleTypeId; }
            set
            {
                if (Set(ref xScaleTypeId, value))
                {
                    Change("XScaleType");
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore]
        public ScaleType XScaleType
        {
            get
            {
                ScaleType sType = null;
                // When All.AllStores has not been set up, nothing is resolved. The getter then
                // returns a fresh ScaleType on each call instead of null.
                if (All.AllStores.IsNotNull())
                {
                    sType = Resolve(
                            () => All.AllStores[Stores.Preferences].Single<ScaleType>(XScaleTypeId), "XScaleType");
                }
                return sType ?? new ScaleType();
            }
            set { Cache(value, "XScaleType"); }
        }

        /// <summary>
        /// One field backs both NameId and Name, so assigning either property changes the other.
        /// Neither setter raises a notification.
        /// </summary>
        private string nameId = string.Empty;

        [DataMember, ProtoMember(9)]
        public string NameId
        {
            get { return nameId; }
            set { nameId = value; }
        }

        public string Name
        {
            get { return nameId; }
            set { nameId = value; }
        }

        private Guid containerId = Guid.Empty;

        [DataMember, ProtoMember(10)]
        public Guid ContainerId
        {
            get { return containerId; }
            set { containerId = value; }
        }

        private bool active;

        [DataMember, ProtoMember(11)]
        public bool Active
        {
            get { return active; }
            set { Set(ref active, value, "Active"); }
        }

        /// <summary>
        /// The typed wrapper lives in memory only. ConverterTypeIdRaw exposes the plain Guid that
        /// DataContract, protobuf and SubSonic store.
        /// </summary>
        private Guid<IDataConverter> converterTypeId = Guid<IDataConverter>.Empty;

        [DataMember, ProtoMember(12), Options("Normevex.CoreDisplay.Model.DataConverterReference, Normevex.CoreDisplay")]
        public Guid ConverterTypeIdRaw
        {
            get
            {
                return converterTypeId.RawGuid;
            }
            set
            {
                // The raw setter replaces the field directly and raises no notification.
                // Property-change listeners only see changes made through ConverterTypeId.
                converterTypeId = Guid<IDataConverter>.FromRaw(value);
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid<IDataConverter> ConverterTypeId
        {
            get
            {
                return converterTypeId;
            }
            set
            {
                Set(ref converterTypeId, value, "ConverterTypeId");
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public IList<IDataConverter> Converters
        {
            get
            {
                // Looks up the converter list for the current converter type id on each read. An
                // empty list is returned when no provider is set or the provider returns null.
                return DataConverterProvider?.GetDataConverters(converterTypeId) ?? new List<IDataConverter>();
            }
        }

        private string traceTitle = string.Empty;

        [DataMember, ProtoMember(13)]
        public string TraceTitle
        {
            get
            {
                // A stored title of "." is read back as an empty string. The field is overwritten
                // during the read without any notification, so the dot never appears again.
                if (traceTitle == ".")
                {
                    traceTitle = string.Empty;
                }

                return traceTitle;
            }
            set
            {
                Set(ref traceTitle, value, "TraceTitle");
            }
        }

        private long lineColor;

        [DataMember, ProtoMember(14)]
        public long LineColor
        {
            get { return lineColor; }
            set
            {
                lineColor = value;
                // Clearing the cached brush makes the next Brush read rebuild it from the new
                // encoded colour.
                brush = null;
            }
        }

        // Held as a plain object so the trace loads where WPF is missing (the converters under Mono).
        [NonSerialized]
        private object brush = null;

        [ProtoIgnore, IgnoreDataMember, SubSonicIgnore]
        public SolidColorBrush Brush
        {
            get
            {
                // The brush is built once from LineColor and then cached in the object-typed
                // field. A cast is needed because that field is held as object.
                brush = brush ?? GetColor();
                return (SolidColorBrush)brush;
            }
            // The assigned brush replaces the cache but leaves LineColor unchanged. Use SetColor
            // when the colour must be persisted.
            set { Set(ref brush, value, "Brush"); }
        }

        private string description = string.Empty;

        [DataMember, ProtoMember(15)]
        public string Description
        {
            get { return description; }
            set { Set(ref description, value ?? string.Empty, "Description"); }
        }

        /// <summary>
        /// Every brush produced by GetColor gets this opacity. The Opacity property always returns
        /// it.
        /// </summary>
        public const double FullOpacity = 1.0;

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double Opacity
        {
            get { return FullOpacity; }
        }

        #region Point

        private SolidColorBrush GetColor()
        {
            // Decodes the stored long into a colour and returns a new brush at Opacity, which is
            // always 1.0.
            return new SolidColorBrush(ColorExtensions.DecodeFromLong(LineColor)) { Opacity = Opacity };
        }

        public void SetColor(SolidColorBrush newBrush)
        {
            // Writing through LineColor also drops the cached brush. The next Brush read then
            // rebuilds at full opacity, whatever opacity newBrush had.
            LineColor = newBrush.Color.EncodeAsLong();
        }

        [DataMember, ProtoMember(19)]
        public Guid PointIdRaw
        {
            // Serialized form of PointId. The setter wraps the raw Guid and assigns the field
            // without notification.
            get
            {
                return PointId.RawGuid;
            }
            set
            {
                pointId = new Guid<IAsset>(value);
            }
        }

        private Guid<IAsset> pointId = Guid<IAsset>.Empty;

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid<IAsset> PointId
        {
            get { return pointId; }
            set { pointId = value; }
        }
        #endregion

        #region Scale

        private Guid scaleId = Guid.Empty;

        [DataMember, ProtoMember(20)]
        public Guid ScaleId
        {
            get { return scaleId; }
            set
            {
                // Only an actual change of id signals the dependent Scale property.
                if (Set(ref scaleId, value))
                {
                    Change("Scale");
                }
            }
        }


        [IgnoreDataMember, ProtoIgnore]
        public Scale Scale
        {
            // No fallback is applied here, so a missing scale yields null. ScaleType covers that
            // case with ScaleType.Empty.
            get { return Resolve(() => Store.Single<Scale>(ScaleId), "Scale"); }

            set
            {
                // A null scale stores Guid.Empty. The id is written before the object is cached,
                // then ScaleType is notified because it reads through Scale.
                ScaleId = value == null ? Guid.Empty : value.Id;
                Cache(value, "Scale");
                Notify("ScaleType");
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public ScaleType ScaleType
        {
            // Returns ScaleType.Empty when Scale is null or has no ScaleType.
            get { return Scale?.ScaleType ?? ScaleType.Empty; }
        }
        #endregion

        /// <summary>
        /// Marked DataMember only, so it travels with DataContract serialization but has no
        /// protobuf member number.
        /// </summary>
        [DataMember]
        public double MaximumSpeed
        {
            get
            {
                return maximumSpeed;
            }
            set
            {
                Set(ref maximumSpeed, value, "MaximumSpeed");
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double MaximumOffset
        {
            get
            {
                // Returns the largest TimeOffset among non-null samples. For example, offsets 0.5,
                // 2.0 and 1.25 give 2.0. An empty, null or all-null list gives 0.
                var maximumOffset = 0d;

                try
                {
                    DataSamplesLock.EnterReadLock();
                    if (DataSamples != null)
                    {
                        if (DataSamples.Any(d => d != null))
                        {
                            maximumOffset = DataSamples.Where(d => d != null).Max(t => t.TimeOffset);
                        }
                    }
                }
                finally
                {
                    DataSamplesLock.ExitReadLock();
                }
                return maximumOffset;
            }
        }

        private int lineStyle;
        private double maximumSpeed;

        [DataMember, ProtoMember(21)]
        public int LineStyle
        {
            get { return lineStyle; }
            set { lineStyle = value; }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsFreqMarker
        {
            // Each of these flags compares LineStyle with one fixed code. Because the codes
            // differ, any style value matches at most one flag.
            get { return LineStyle == 5; }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsChannelMarker
        {
            get { return LineStyle == 8; }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsDangerLimit
        {
            get { return LineStyle == 9; }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsAlertLimit
        {
            get { return LineStyle == 10; }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsLine
        {
            get { return LineStyle == 0; }
        }

        public double GetAmplitudeAt(double freq)
        {
            // For example, with real samples at (10 Hz, 1), (20 Hz, 3) and (30 Hz, 5) and freq 25,
            // index 1 is passed over because 20 is not above 25. Index 2 interpolates between (20,
            // 3) and (30, 5) at 25.
            var amplitude = 0.0;
            IList<DataSample> samples;

            try
            {
                DataSamplesLock.EnterReadLock();
                // A sorted snapshot is taken under the read lock, so the search below runs without
                // holding it. Null and fabricated samples are excluded.
                samples =
                    DataSamples.Where(x => x != null && !x.IsFabricated).OrderBy(x => x.Frequency).ToList();
            }
            finally
            {
                DataSamplesLock.ExitReadLock();
            }

            // Fewer than two samples leave the result at 0. A freq at or beyond the last frequency
            // returns the last amplitude. A freq below the second frequency interpolates using the
            // first two points.
            for (var index = 1; index < samples.Count; index++)
            {
                amplitude = samples[index].Double;
                if (samples[index].Frequency > freq)
                {
                    amplitude = PointInterpolater.Interpolate(samples[index - 1].Frequency,
                        samples[index - 1].Double,
                        samples[index].Frequency, samples[index].Double, freq);
                    break;
                }
            }

            return amplitude;
        }

        private Guid dataSourceId = Guid.Empty;

        [DataMember, ProtoMember(22)]
        public Guid DataSourceId
        {
            get { return dataSourceId; }
            set { Set(ref dataSourceId, value, "DataSourceId"); }
        }

        private bool isFabricated;

        [DataMember, ProtoMember(24)]
        public bool IsFabricated
        {
            get { return isFabricated; }
            set { isFabricated = value; }
        }

        private bool isLocked;
        private string assetPath = "";
        private bool isPrimary;

        [DataMember, ProtoMember(23)]
        public bool IsLocked
        {
            get { return isLocked; }
            set { Set(ref isLocked, value, "IsLocked"); }
        }

        private Guid xScaleUnitId = Guid.Empty;

        [DataMember, ProtoMember(25)]
        public Guid XScaleUnitId
        {
            get { return xScaleUnitId; }
            set
            {
                if (Set(ref xScaleUnitId, value))
                {
                    Change("XScaleUnit");
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore]
        public Unit XScaleUnit
        {
            get
            {
                // Resolved from Metadata.Store under its own cache key. It falls back to
                // Unit.Empty, like Unit.
                return
                    Resolve(() => Metadata.Store.Single<Unit>(XScaleUnitId), "XScaleUnit") ??
                    Unit.Empty;
            }
            set { Cache(value, "XScaleUnit"); }
        }

        [DataMember, ProtoMember(26)]
        public string AssetPath
        {
            get { return assetPath; }
            // AssetName is derived from this path, so it is notified only when the path really
            // changes.
            set { if (Set(ref assetPath, value, "AssetPath")) Notify("AssetName"); }
        }

        public string AssetName
        {
            get
            {
                // Returns the text after the last quote or backslash. For example,
                // "Plant\Pump\Bearing" gives "Bearing". A separator at position 0, or no separator
                // at all, leaves the whole string.
                var tempAssetPath = assetPath ?? string.Empty;
                var index = tempAssetPath.LastIndexOfAny(new[] { '\'', '\\' });
                if (index > 0)
                {
                    tempAssetPath = assetPath.Substring(index + 1);
                }
                return tempAssetPath;
            }

            // The setter discards the value, because the name is always derived from AssetPath.
            set
            {
            }
        }

        /// <summary>
        /// When set, SetNoData adds no NoData error for this trace.
        /// </summary>
        [DataMember, ProtoMember(27)]
        public bool IsTraceTitleHidden { get; set; }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public ManualObservableCollection<DataSample> DotSamples
        {
            get
            {
                // Created on first read. UpdateDots replaces its contents after each UI update.
                dotSamples = dotSamples ?? new ManualObservableCollection<DataSample>();
                return dotSamples;
            }
            set { Set(ref dotSamples, value, "DotSamples"); }
        }

        [NonSerialized]
        private ManualObservableCollection<DataSample> dotSamples;

        [NonSerialized]
        private ManualObservableCollection<DataSample> dataSamples;

        /// <summary>
        /// This is the list that is displayed. UpdateUI changes it only while holding the write
        /// lock, and the readers in this class take the read lock.
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public ManualObservableCollection<DataSample> DataSamples
        {
            get
            {
                dataSamples = dataSamples ?? new ManualObservableCollection<DataSample>();
                return dataSamples;
            }
            set
            {
                if (Set(ref dataSamples, value, "DataSamples"))
                {
                    // The NumberOfSpectrumLines notification is raised only when a different
                    // collection instance is assigned.
                    Notify("NumberOfSpectrumLines");
                }
            }
        }

        [NonSerialized]
        private ReaderWriterLockSlim dataSamplesLock;

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        private ReaderWriterLockSlim DataSamplesLock
        {
            get
            {
                // Created lazily because the field is NonSerialized. A deserialized trace, like a
                // new one, gets its lock on first use.
                dataSamplesLock = dataSamplesLock ?? new ReaderWriterLockSlim();
                return dataSamplesLock;
            }
        }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        private object ConvertersLock
        {
            get
            {
                // Created lazily because DataContract deserialization does not run field
                // initializers, which would leave the field null.
                convertersLock = convertersLock ?? new object();
                return convertersLock;
            }
        }

        private object convertersLock = new object();

        private int numberOfSpectrumLines;

        public int NumberOfSpectrumLines
        {
            get
            {
                return numberOfSpectrumLines;
            }
            set
            {
                Set(ref numberOfSpectrumLines, value, "NumberOfSpectrumLines");
            }
        }

        /// <summary>
        /// Lets an empty NextSamples batch still replace the displayed samples, which clears the
        /// plot. See NextSampleDataAvailable.
        /// </summary>
        [DataMember, SubSonicIgnore, ProtoIgnore]
        public bool ClearData { get; set; }

        /// <summary>
        /// A null range sends UpdateUI down the time-based path that removes duplicate waveform
        /// samples. A non-null range is used for overlap removal and for the fabricated end
        /// samples.
        /// </summary>
        [DataMember, ProtoIgnore, SubSonicIgnore]
        public Range<DateTime> TimeSeriesRange
        {
            get
            {
                return timeSeriesRange;
            }
            set
            {
                Set(ref timeSeriesRange, value, "TimeSeriesRange");
            }
        }

        private Range<DateTime> timeSeriesRange;

        /// <summary>
        /// A pending full replacement for DataSamples, or null when there is none. UpdateUI
        /// consumes it and sets it back to null.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public List<DataSample> NextSamples { get; set; }

        /// <summary>
        /// Pending samples to merge into DataSamples. They are ignored while NextSamples is set,
        /// and UpdateUI sets this back to null.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public List<DataSample> AddSamples { get; set; }

        private int count;

        [DataMember, SubSonicIgnore, ProtoIgnore]
        public int Count
        {
            get { return count; }
            set { Set(ref count, value, "Count"); }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public DataSample CurrentValue
        {
            get
            {
                try
                {
                    DataSamplesLock.EnterReadLock();
                    // The newest sample that is neither null nor fabricated. Padding added by
                    // UpdateUI is skipped this way.
                    return DataSamples.LastOrDefault(
                        ds => ds.IsNotNull() && ds.IsFabricated.Not());
                }
                finally
                {
                    DataSamplesLock.ExitReadLock();
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public DataSample FirstValue
        {
            get
            {
                try
                {
                    DataSamplesLock.EnterReadLock();
                    return DataSamples.FirstOrDefault(ds => ds != null && !ds.IsFabricated);
                }
                finally
                {
                    DataSamplesLock.ExitReadLock();
                }
            }
        }

        private double? currentDouble;

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double? CurrentDouble
        {
            get
            {
                // Once a value has been assigned it takes priority over the samples. Assigning
                // null returns to the computed value.
                if (currentDouble.HasValue)
                    return currentDouble;
                try
                {
                    DataSamplesLock.EnterReadLock();
                    DataSample dataSample = DataSamples.LastOrDefault(ds => ds != null);
                    // Unlike CurrentValue, this picks the last non-null sample even if it is
                    // fabricated.
                    return dataSample == null ? null : dataSample.Double;
                }
                finally
                {
                    DataSamplesLock.ExitReadLock();
                }
            }
            set
            {
                // The nullable comparison treats null and a number as different. The Change event
                // is raised only when the stored override really changes.
                if (currentDouble != value)
                {
                    currentDouble = value;
                    Change("CurrentDouble");
                }
            }
        }

        [DataMember, ProtoIgnore, SubSonicIgnore]
        public double YMinimum { get; set; }

        [DataMember, ProtoIgnore, SubSonicIgnore]
        public double YMaximum { get; set; }

        private double amplitudeMaximum;

        [DataMember, ProtoIgnore, SubSonicIgnore]
        public double AmplitudeMaximum
        {
            get
            {
                return amplitudeMaximum;
            }
            set
            {
                Set(ref amplitudeMaximum, value, "AmplitudeMaximum");
            }
        }

        private double amplitudeMinimum;

        [DataMember, ProtoIgnore, SubSonicIgnore]
        public double AmplitudeMinimum
        {
            get
            {
                return amplitudeMinimum;
            }
            set
            {
                Set(ref amplitudeMinimum, value, "AmplitudeMinimum");
            }
        }

        [DataMember, ProtoIgnore, SubSonicIgnore]
        public bool IsPrimary
        {
            get
            {
                return this.isPrimary;
            }
            set
            {
                Set(ref isPrimary, value, "IsPrimary");
            }
        }
        #endregion

        protected override IQueryableRecord GetQuery()
        {
            // Supplies the record query used for this trace type.
            return new RecordQuery<Trace>(this);
        }

        /// <summary>
        /// The function to process the next batch of data
        /// </summary>
        public void UpdateData(IList<TimeSeriesData> data, Container container, IObjectIndexer config, bool isSynchronous)
        {
            lock(ConvertersLock)
            {
                // Errors are cleared before each batch, under the same lock that keeps batches in
                // order. Errors from the previous batch therefore do not build up.
                ClearErrors();
                foreach (var converter in Converters)
                {
                    // Converters run one at a time in provider order. Each call is wrapped in
                    // Log.It and labelled with the converter's type name.
                    Log.It($"Data Converter: {converter.GetType().Name}", () => converter.Convert(data, this, container, config));
                }
            }
        }

        /// <summary>
        /// Iterator used when getting the effective samples for this trace. Combines the datasamples and addsamples into one seqence.
        /// </summary>
        public IEnumerable<DataSample> GetEffectiveSamples_Contiguous()
        {
            // A pending NextSamples batch takes priority over the displayed DataSamples. Both are
            // copied so the overlap removal below does not modify them. The copy is taken under
            // DataSamplesLock.
            List<DataSample> dataList;
            // This is an iterator, so none of its body runs until enumeration starts. The read
            // lock is taken at the first MoveNext, not when the method is called.
            try
            {
                DataSamplesLock.EnterReadLock();
                dataList = NextSamples.IsNotNull() ? NextSamples.ToList() : (DataSamples.IsNotNull() ? DataSamples.ToList() : null);
            }
            finally
            {
                DataSamplesLock.ExitReadLock();
            }
            var addSamplesConditioned = AddSamples;
            if (dataList != null)
            {
                var indexOfInitialList = -1;
                // Overlap removal and conditioning happen only when there are added samples and a
                // time range exists. Otherwise AddSamples is appended unchanged after the whole
                // copied list.
                if (AddSamples != null && AddSamples.Any() && TimeSeriesRange.IsNotNull())
                {
                    indexOfInitialList = Range.RemoveOverlappingSamples(dataList, AddSamples); // add our second list, replace overlapping samples in the first list, remember their index
                    // Conditioning is anchored on the sample just before the returned index, or on
                    // the last copied sample when the index is 0 or negative. It also uses the
                    // range end.
                    addSamplesConditioned = Range.ConditionInvalidDataUI(AddSamples,
                        indexOfInitialList > 0 ? dataList[indexOfInitialList - 1] : dataList.LastOrDefault(),
                        TimeSeriesRange.End, true);
                }

                // A non-negative index cuts the copied list there, so the conditioned added
                // samples take the place of the overlapping tail. A negative index keeps the whole
                // list.
                var firstListCount = indexOfInitialList >= 0 ? indexOfInitialList : dataList.Count;
                for (var i = 0; i < firstListCount; i++)
                {
                    yield return dataList[i];
                }

            }

            // When neither NextSamples nor DataSamples exists, only AddSamples is yielded, without
            // conditioning.
            if (addSamplesConditioned != null)
            {
                foreach (var sample in addSamplesConditioned)
                {
                    yield return sample;
                }
            }
        }

        public IEnumerable<DataSample> GetEffectiveSamples()
        {
            // For example, three pending NextSamples and two AddSamples give five items.
            // DataSamples is ignored while NextSamples is set.
            try
            {
                DataSamplesLock.EnterReadLock();
                // The sequence is copied while the lock is held, so callers enumerate a snapshot
                // rather than the live lists.
                IEnumerable<DataSample> results = NextSamples == null ? DataSamples : NextSamples;
                if (AddSamples != null)
                {
                    results = results.Concat(AddSamples);
                }
                return results.ToList();
            }
            finally
            {
                DataSamplesLock.ExitReadLock();
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public List<DataSample> ActiveConverterSamples
        {
            get
            {
                // When neither buffer exists, an empty AddSamples list is created, so writers
                // always get a list. A full NextSamples batch takes priority over increments.
                if (NextSamples == null && AddSamples == null)
                {
                    AddSamples = new List<DataSample>();
                }

                return NextSamples ?? AddSamples;
            }
            set
            {
                // The value goes into whichever buffer the getter would return.
                if (NextSamples == null) AddSamples = value;
                else
                {
                    NextSamples = value;
                }
            }
        }

        /// <summary>
        /// Applies whatever is pending: a full NextSamples batch takes priority over AddSamples.
        /// All changes to DataSamples, and the dot rebuild, happen inside the write lock.
        /// </summary>
        public void UpdateUI()
        {
            try
            {
                DataSamplesLock.EnterWriteLock();
                if (NextSampleDataAvailable())
                {
                    if (SupportsNoData && TimeSeriesRange.IsNotNull())
                    {
                        // The two inserts at index 0 leave the order as [fabricated start, null,
                        // samples..., null, fabricated end]. The nulls stop a line from joining
                        // the fabricated zeros to the real data.
                        NextSamples.Insert(0, null);
                        NextSamples.Insert(0, new DataSample(TimeSeriesRange.Start, 0) { IsFabricated = true });
                        NextSamples.Add(null); // null will force the polyline for freqDomain to break, so it wont draw a diagnal line
                        NextSamples.Add(new DataSample(TimeSeriesRange.End, 0) { IsFabricated = true });
                    }
                    // With ClearData and an empty batch, this leaves only the padding, or nothing
                    // at all when SupportsNoData is false.
                    DataSamples.ReplaceRange(NextSamples);
                }
                else if (AddSamples != null && AddSamples.Any())
                {
                    if (TimeSeriesRange.IsNull())
                    {
                        // Must be time-base
                        var existing =
                            DataSamples.Where(x => x.IsNotNull() && x.IsWaveformStart)
                                .Select(x => x.DateTime)
                                .Distinct()
                                .ToList();
                        // Null entries always pass. An added sample is dropped when its DateTime
                        // matches any existing waveform-start time, whether or not the added
                        // sample is itself a waveform start.
                        var addSamplesToAdd = AddSamples.Where(x => x == null || !existing.Contains(x.DateTime)).ToList();
                        if (addSamplesToAdd.Count < AddSamples.Count)
                        {
                            var numDiscarded = AddSamples.Count - addSamplesToAdd.Count;
                            // The log message uses "<nil>" when the path, title or parent is
                            // missing, so logging cannot fail on a null.
                            var name = AssetPath == null || TraceTitle == null ? "<nil>" : $"{AssetPath}/{TraceTitle}";
                            var parentName = Parent == null ? "<nil>" : Parent.Type.ToString();
                            Log.AtInfo($"discarding {numDiscarded} duplicate waveform samples for trace {name} on {parentName}");
                        }

                        DataSamples.AddRange(addSamplesToAdd);
                    }
                    else
                    {
                        // Same merge as in GetEffectiveSamples_Contiguous, but applied to the live
                        // collection while it is locked for writing.
                        int indexOfInitialList = Range.RemoveOverlappingSamples(DataSamples, AddSamples); // add our second list, replace overlapping samples in the first list, remember their index

                        var addSamplesConditioned = Range.ConditionInvalidDataUI(AddSamples,
                            indexOfInitialList > 0 ? DataSamples[indexOfInitialList - 1] : DataSamples.LastOrDefault(),
                            TimeSeriesRange.End, SupportsNoData); // Do our first and last each time

                        // A non-negative index replaces everything from that position onward. A
                        // negative index means no overlap, so the samples are appended.
                        if (indexOfInitialList >= 0)
                        {
                            //make a new collection coming together, then assign it to itself cause its fast and invokes collection changed once
                            DataSamples.ReplaceRangeFrom(indexOfInitialList, addSamplesConditioned);
                        }
                        else
                        {
                            DataSamples.AddRange(addSamplesConditioned);
                        }
                    }
                }
                // Dots are rebuilt from the merged list while still under the lock. This also
                // happens when nothing was pending.
                UpdateDots(DataSamples);
            }
            finally
            {
                DataSamplesLock.ExitWriteLock();
            }

            // Both buffers are emptied after every call, even when they were not applied, such as
            // an empty NextSamples without ClearData.
            AddSamples = null;
            NextSamples = null;
            // Must run after ExitWriteLock: NoData takes the read lock, which ReaderWriterLockSlim
            // refuses on a thread that holds the write lock under its default no-recursion policy.
            SetNoData();
            RefreshProperties();
        }

        public void RefreshProperties()
        {
            // Notifies every derived property that reads the sample list or the amplitude range,
            // so bindings re-read them after a merge.
            Notify("CurrentValue");
            Notify("FirstValue");
            Notify("CurrentDouble");
            Notify("TimeSeriesRange"); // Update Span Header in Trend view
            Notify("Span");
            Change("AmplitudeMaximum"); // Update AmplMax, Span==max(MagMax, -MagMin) in Trend view
            Change("AmplitudeMinimum"); // Update AmplMin, Span==max(MagMax, -MagMin) in Trend view
            Notify("MagnitudeMax"); // Update MagMax, Span==abs(maxmag)+abs(minmag) in Asms view
            Notify("NotOk");
            Notify("Invalid");
            Notify("CurrentValueState");
            Notify("CurrentValueStateColor");
        }

        private bool NextSampleDataAvailable()
        {
            // For example, an empty NextSamples with ClearData false is not applied, while the
            // same batch with ClearData true clears the display.
            return NextSamples != null && (NextSamples.Count > 0 || ClearData);
        }

        /// <summary>
        /// in order for the dot to display, the sample must meet the following criteria:
        ///
        /// -Size must be greater than 0
        /// -Index must be between 1 and count - 2, i.e. not first sample, not second to last sample, no last sample.
        /// </summary>
        private void UpdateDots(IList<DataSample> samples)
        {
            // With 5 samples, indices 1 and 2 are checked, because the loop stops before Count - 2
            // = 3. With 3 samples no index qualifies. Null or zero-size samples are skipped.
            var dotSamples = new List<DataSample>(samples.Count);
            if (samples.Count > 2)
            {
                for (var index = 1; index < samples.Count - 2; index++)
                {
                    var sample = samples[index];
                    if (sample != null && sample.Size > 0)
                    {
                        dotSamples.Add(sample);
                    }
                }
            }

            this.DotSamples.ReplaceRange(dotSamples);
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool NoData
        {
            get
            {
                try
                {
                    DataSamplesLock.EnterReadLock();
                    // A list of only padding counts as no data, because fabricated samples and
                    // nulls are ignored.
                    return DataSamples == null || DataSamples.Count == 0 || DataSamples.All(d => d == null || d.IsFabricated);
                }
                finally
                {
                    DataSamplesLock.ExitReadLock();
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool Invalid
        {
            get
            {
                try
                {
                    DataSamplesLock.EnterReadLock();
                    // True when at least one real sample lacks the Valid status flag. Nulls and
                    // fabricated samples are never counted.
                    return DataSamples.IsNotNull() && DataSamples.Any(sample => sample != null && !EnumExtensions.HasFlag(sample.Status, DataStatus.Valid) && !sample.IsFabricated);
                }
                finally
                {
                    DataSamplesLock.ExitReadLock();
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool NotOk { get; set; }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string CurrentValueState
        {
            get
            {
                // Falls back to the translated "NoData" text when there is no real current sample
                // or no real data at all.
                return CurrentValue.IsNotNull() && !NoData ? CurrentValue.DataActiveStatus : "NoData".Translate();
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string CurrentValueStateColor
        {
            get
            {
                // A sample flagged below minimum amplitude also uses the "ExceptionBrush" key
                // instead of the sample's dot colour.
                return CurrentValue.IsNotNull() && !NoData && !EnumExtensions.HasFlag(CurrentValue.Status, DataStatus.BelowMinimumAmplitude)
                    ? CurrentValue.DataDotColor : "ExceptionBrush";
            }
        }

        private string traceError = string.Empty;

        [DataMember, ProtoIgnore, SubSonicIgnore]
        public string TraceError
        {
            get { return traceError; }
            // Private setter: outside code changes errors only through AppendError, RemoveError
            // and ClearErrors.
            private set { Set(ref traceError, value, "TraceError"); }
        }

        /// <summary>
        /// Trims both parts and joins them with one space. For example, " Pump " and "Vel" give
        /// "Pump Vel".
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string SortKey => Description.Trim() + " " + TraceTitle.Trim();

        public void AppendError(string newTraceError)
        {
            // Null or empty messages are ignored. Others are trimmed and added only if missing.
            // For example, adding " Overheat " twice stores "Overheat" once.
            if (newTraceError.IsNullOrEmpty())
            {
                return;
            }

            var traceErrorList = Container.ParseErrors(TraceError);
            if (!traceErrorList.Contains(newTraceError.Trim()))
            {
                traceErrorList.Add(newTraceError.Trim());
            }

            TraceError = Container.BuildErrorString(traceErrorList);
        }

        public void ClearErrors()
        {
            // Writes the field directly, so no TraceError change notification is raised.
            traceError = string.Empty;
        }

        public void RemoveError(string removeTraceError)
        {
            // Matching is exact and untrimmed. The error string is rebuilt even when nothing was
            // removed.
            var traceErrorList = Container.ParseErrors(TraceError);
            if (traceErrorList.Contains(removeTraceError))
            {
                traceErrorList.Remove(removeTraceError);
            }

            TraceError = Container.BuildErrorString(traceErrorList);
        }

        private void SetNoData()
        {
            // Runs after each UI update. Because AppendError skips duplicates, repeated empty
            // updates keep a single NoData message.
            if (NoData && !IsTraceTitleHidden)
            {
                var noDataError = FormatNoDataError();
                AppendError(noDataError);
            }
        }

        private string FormatNoDataError()
        {
            // Joins the path and title with Path.Combine. For example, "Plant\Pump" and "Vel" give
            // "Plant\Pump\Vel" on Windows.
            return "NoData".Translate() + " " + Path.Combine(AssetPath, TraceTitle);
        }

        [DataMember, ProtoIgnore]
        public List<Relationship> Relationships { get; set; }

        public override string ToString()
        {
            // A non-empty title gives "title  (Id: nameId)". Otherwise the base record text is
            // used.
            if (!string.IsNullOrEmpty(traceTitle))
            {
                return $"{traceTitle}  ({Id}: {nameId})";
            }
            return base.ToString();
        }

        public string RelationshipsToString()
        {
            Func<Relationship, string> toString = x => $"relationship to {x.Name} ({x.ChildId})";
            // A null Relationships list gives an empty string instead of throwing.
            return string.Join("; ", (Relationships ?? new List<Relationship>()).Select(toString));
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid<IAsset> ChildId
        {
            // Exposes PointId, so the asset this trace plots acts as its child.
            get
            {
                return PointId;
            }
            set
            {
                PointId = value;
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        Guid IParent.ChildId
        {
            get
            {
                // The untyped interface view of the same child id.
                return PointId.RawGuid;
            }
        }

        [NonSerialized]
        private Dictionary<Guid, IList<DataSample>> dataSamplesMap;

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Dictionary<Guid, IList<DataSample>> DataSamplesMap
        {
            get
            {
                // Created on first read, because the NonSerialized field is null after
                // deserialization.
                dataSamplesMap = dataSamplesMap ?? new Dictionary<Guid, IList<DataSample>>();
                return dataSamplesMap;
            }
            set { dataSamplesMap = value; }
        }

        /// <summary>
        /// An alias for ContainerId that marks the Container as this trace's parent.
        /// </summary>
        [Parent(typeof(Container)), IgnoreDataMember, SubSonicIgnore, DualPurpose("ContainerId")]
        public Guid ParentId
        {
            get { return ContainerId; }
            set { ContainerId = value; }
        }

        public Record GetParent()
        {
            // Returns the resolved parent Container, or null when it cannot be resolved.
            return Parent.IsNotNull() ? Parent : null;
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double Span
        {
            get
            {
                // For Peak, max 4 and min -6 give max(4, 6) = 6. Other sub-units give 4 - (-6) =
                // 10. An infinite result is reported as 0.
                var result = SubUnit == SubUnits.Peak ? Math.Max(Math.Abs(AmplitudeMaximum), Math.Abs(AmplitudeMinimum)) : AmplitudeMaximum - AmplitudeMinimum;
                return double.IsInfinity(result) ? 0.0 : result;
            }
        }

        private double magnitudeMax;

        [DataMember, ProtoIgnore, SubSonicIgnore]
        public double MagnitudeMax
        {
            get
            {
                return magnitudeMax;
            }
            set
            {
                Set(ref magnitudeMax, value, "MagnitudeMax");
            }
        }

        [IgnoreDataMember, ProtoIgnore]
        public Container Parent
        {
            // Resolved from Store under the cache key "Parent". It may be null when ContainerId
            // matches no container.
            get { return Resolve(() => Store.Single<Container>(ContainerId), "Parent"); }
            set { Cache(value, "Parent"); }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public object RelativeId
        {
            // Identifies the trace by NameId within its parent instead of by Id.
            get { return NameId; }
        }

        private string traceState;

        [DataMember, ProtoMember(28)]
        public string TraceState
        {
            get
            {
                return traceState;
            }
            set
            {
                // A null state is stored as an empty string.
                Set(ref traceState, value ?? "", "TraceState");
            }
        }

        private string stateColor;

        [DataMember, ProtoMember(29)]
        public string StateColor
        {
            get
            {
                return stateColor;
            }
            set
            {
                // A null value is replaced by the string form of a brush built from LineColor.
                Set(ref stateColor, value ?? GetColor().ToString(), "StateColor");
            }
        }

        public void Update(Trace updatedTrace)
        {
            // Copying from the same instance would be redundant, so it returns at once.
            if (ReferenceEquals(this, updatedTrace))
            {
                return;
            }

            // Copies display settings only. Scale is assigned first, so ScaleId and its cached
            // object stay in step. The x-scale type id is set before its cached object. Samples,
            // the colour and the identity are left alone.
            Scale = updatedTrace.Scale;
            UnitId = updatedTrace.UnitId;
            SubUnitId = updatedTrace.SubUnitId;
            ConverterTypeId = updatedTrace.ConverterTypeId;
            XScaleTypeId = updatedTrace.XScaleTypeId;
            XScaleType = updatedTrace.XScaleType;
            TraceTitle = updatedTrace.TraceTitle;
            AssetPath = updatedTrace.AssetPath;
            MachineName = updatedTrace.MachineName;
            Description = updatedTrace.Description;
        }

        /// <summary>
        /// Equivalent means the same point shown by the same converter under the same name,
        /// whatever the Ids are.
        /// </summary>
        public bool IsEquivalent(Trace other)
        {
            return other != null && other.PointId == this.PointId && other.ConverterTypeId == this.ConverterTypeId
                   && other.NameId == this.NameId;
        }

        [DataMember, ProtoMember(30)]
        public bool IsHydro { get; set; }

        [DataMember, ProtoMember(31)]
        public string MachineName { get; set; } = string.Empty;

        [DataMember, ProtoMember(32)]
        public Guid RebFreqUnitId { get; set; }

        [DataMember, ProtoMember(33)]
        public double XScalingFactor { get; set; }

        private string note = string.Empty;

        [DataMember, ProtoMember(34)]
        public string Note
        {
            get { return note; }
            set { Set(ref note, value ?? string.Empty, "Note"); }
        }

        private bool isPrimaryScale;

        [DataMember, ProtoMember(35)]
        public bool IsPrimaryScale
        {
            get
            {
                return isPrimaryScale;
            }
            set
            {
                Set(ref isPrimaryScale, value, "IsPrimaryScale");
            }
        }

        private bool isSecondaryScale;

        [DataMember, ProtoMember(36)]
        public bool IsSecondaryScale
        {
            get
            {
                return isSecondaryScale;
            }
            set
            {
                Set(ref isSecondaryScale, value, "IsSecondaryScale");
            }
        }



        public override T Clone<T>()
        {
            // Copies the backing fields directly, so no change notifications fire. Samples,
            // buffers, dots, the brush and the lock are not copied; the clone builds its own when
            // first accessed.
            return (T)(object)new Trace
            {
                Id = Id,
                supportsNoData = supportsNoData,
                unitId = unitId,
                subUnitId = subUnitId,
                isReversed = isReversed,
                xPath = xPath,
                yPath = yPath,
                xScaleTypeId = xScaleTypeId,
                nameId = nameId,
                containerId = containerId,
                active = active,
                converterTypeId = converterTypeId,
                traceTitle = traceTitle,
                lineColor = lineColor,
                description = description,
                pointId = pointId,
                scaleId = scaleId,
                lineStyle = lineStyle,
                dataSourceId = dataSourceId,
                isLocked = isLocked,
                isFabricated = isFabricated,
                xScaleUnitId = xScaleUnitId,
                assetPath = assetPath,
                IsTraceTitleHidden = IsTraceTitleHidden,
                traceState = traceState,
                stateColor = stateColor,
                IsHydro = IsHydro,
                MachineName = MachineName,
                RebFreqUnitId = RebFreqUnitId,
                XScalingFactor = XScalingFactor,
                IsPrimary = IsPrimary,
                Note = Note,
                isPrimaryScale = IsPrimaryScale,
                isSecondaryScale = IsSecondaryScale
            };
        }

        public void Dispose()
        {
            // Reading DataSamplesLock creates a lock if none existed, so the trace always has one
            // to dispose.
            DataSamplesLock?.Dispose();
        }
    }

}
