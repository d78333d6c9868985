/*
 * Holds one chart container of a plot: its identity, its serialized settings, the traces it draws
 * and the axis ranges derived from them. AmplitudeMaximum and AmplitudeMinimum start from the
 * Local getters. Those either auto-scale from the trace extremes (TraceAmplitudeMaximum/Minimum,
 * padded through AutoScale.Scale) or map those extremes onto the bound Scale through
 * ApplyManualScale, and the result may then be widened by aggregate values. Reading the Local
 * getters writes the peak-hold fields back, so the held peaks only move outward until
 * ResetPeakHold clears them. New data arrives through UpdateTraceData and UpdateTracesUI, which
 * raise change notifications so that bound views re-read the derived ranges, and trace error
 * strings merge into ContainerError as a de-duplicated, semicolon-separated list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Threading;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using All = Normevex.Core.Client.Helpers.All;
using Interval = Setpoint.Core.Client.Helpers.Interval;
using Guid = System.Guid;
using PropertyResolver = Setpoint.Core.Domain.CMS.PropertyResolver;
using DateTime = System.DateTime;
using Math = System.Math;

namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// Only members carrying DataMember or ProtoMember are written by the data-contract and
    /// protobuf serializers, and the ProtoMember numbers are the wire tags, so renumbering one
    /// changes the stored format.
    /// </summary>
    [Serializable, DataContract, ProtoContract]
    public class Container : Record, IParent, IAssetParent, IChild2, IChild3, INavigable,
        IScalable, Normevex.Core.Interfaces.INamed, Normevex.Core.Interfaces.INameId
    {
		/// <summary>
		/// Backing field for Type, which every serializer ignores; it is persisted only as an int
		/// through ContainerType, tag 1.
		/// </summary>
		private PlotTypes type;
        private Guid scaleId = Guid.Empty;
        private int numberOfMajorTicks;
        private bool padAutoScale;
        private string nameId = string.Empty;
        private string title = string.Empty;
        private string name = string.Empty;
        private Guid plotId = Guid.Empty;
        /// <summary>
        /// Typed asset reference; it is serialized as a plain Guid through AssetIdRaw, because
        /// AssetId itself is ignored by the serializers.
        /// </summary>
        private Guid<IAsset> assetId = Guid<IAsset>.Empty;
        private Guid unitId = Guid.Empty;
        private string assetPath = "";
        /// <summary>
        /// Peak-hold extremes that the Local getters ratchet outward while UsePeakHold is on; null
        /// means no peak has been recorded yet.
        /// </summary>
        private double? peakAmplitudeMaximum;
        private double? peakAmplitudeMinimum;
        private double? peakMaximumSpeed;
        /// <summary>
        /// Aggregate values set from outside and never serialized; under the AutoAll behavior they
        /// also push the peak fields and widen AmplitudeMaximum, AmplitudeMinimum and MaximumSpeed.
        /// </summary>
        private double? aggregateAmplitudeMaximum;
        private double? aggregateAmplitudeMinimum;
        private double? aggregateMaximumSpeed;
        private ObservableCollection<Trace> dataTraces = new ObservableCollection<Trace>();
        private bool autoScalingX;
        private bool autoScalingY;
        private double amplitudeMaximum;
        /// <summary>
        /// Seed for LocalAmplitudeMaximum: it is returned as-is when auto-scaling runs with no
        /// traces, because AutoScaleAmplitudeMaximum passes its default through in that case.
        /// </summary>
        private double localAmplitudeMaximum;
        private double amplitudeMinimum;
        private double localAmplitudeMinimum;
        /// <summary>
        /// Optional bounds folded into the trace extremes: the minimum override can only lower
        /// TraceAmplitudeMinimum and the maximum override can only raise TraceAmplitudeMaximum.
        /// </summary>
        private double? traceAmplitudeMinimumOverride;
        private double? traceAmplitudeMaximumOverride;
        private double minimumX;
        private double maximumX;
        /// <summary>
        /// NonSerialized keeps the label collections and their timestamp out of binary
        /// serialization, and the properties that expose them are ignored by the other serializers.
        /// </summary>
        [NonSerialized]
        private ManualObservableCollection<ChartValueDisplay> label;
        [NonSerialized]
        private IList<ChartValueDisplay> auxLabel;
        [NonSerialized]
        private DateTime labelTime = DateTime.Now;
        /// <summary>
        /// Working buffer for the merged error text; it is rebuilt from the traces on every read of
        /// ContainerError and cleared at the start of UpdateTraceData.
        /// </summary>
        private string containerError = string.Empty;

		/// <summary>
		/// Builds a new container with a fresh Id, bound to the location's asset through ChildId,
		/// with an empty trace list and four major ticks. PadAutoScale is true because the object
		/// initializer runs the parameterless constructor first.
		/// </summary>
		public static Container Create(string nameId, Location point, PlotTypes type, string name = "",
            string title = "")
        {
            return new Container
            {
                Id = System.Guid.NewGuid(),
                NameId = nameId,
                ChildId = point.AssetId,
                Traces = new ObservableCollection<Trace>(),
                NumberOfMajorTicks = 4,
                Type = type,
                Name = name,
                Title = title
            };
        }

        /// <summary>
        /// Defaults for new instances: padded auto-scaling and four major ticks, so MajorTick
        /// divides the amplitude span by four unless that is changed.
        /// </summary>
        public Container()
        {
            PadAutoScale = true;
            NumberOfMajorTicks = 4;
        }

        /// <summary>
        /// Returns the stored copy of this container first, followed by the branch of each trace
        /// whose ContainerId matches this Id. Traces are filtered from repository.All and
        /// materialized with ToList before Each walks them.
        /// </summary>
        public override IList<Record> GetBranch(SubSonic.Repository.IRepository repository)
        {
            var container = repository.Single<Container>(Id);

            var result = new List<Record> { container };

            repository.All<Trace>()
                .Where(c => c.ContainerId == Id).ToList().Each(t => { result.AddRange(t.GetBranch(repository)); });

            return result;
        }

        /// <summary>
        /// Enum view of the plot kind; ContainerType carries it as an int for serialization.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public PlotTypes Type { get { return type; } set { type = value; } }
        [DataMember, ProtoMember(1)]
        public int ContainerType { get { return (int)type; } set { type = (PlotTypes) value; } }
        /// <summary>
        /// Only the scale's Id is persisted; the Scale property resolves the scale object from
        /// Store on demand.
        /// </summary>
        [DataMember, ProtoMember(3)]
		public Guid ScaleId { get { return scaleId; } set { Set(ref scaleId, value); } }

        [IgnoreDataMember, ProtoIgnore]
        public Scale Scale
        {
            // Looks the scale up by ScaleId on every read and re-subscribes the handler; removing
            // the handler before adding it keeps repeated reads from stacking duplicate
            // subscriptions on the same instance.
            get
            {
                var result = Resolve(() => Store.Single<Scale>(ScaleId));

                if (result != null)
                {
                    result.PropertyChanged -= ScaleOnPropertyChanged;
                    result.PropertyChanged += ScaleOnPropertyChanged;
                }

                return result;
            }

            set
            {
                // The current scale is read before ScaleId changes, while ScaleId still identifies
                // the old scale, so that the old scale's handler can be detached.
                var oldScale = Scale;

                if (oldScale != null)
                {
                    oldScale.PropertyChanged -= ScaleOnPropertyChanged;
                }
                
                // A null scale stores Guid.Empty as the id.
                ScaleId = value == null ? Guid.Empty : value.Id;
                
                Cache(value);

                // ScaleType is derived from Scale, so it is announced whenever the old scale was
                // null or is not Equal to the new one.
                if ( oldScale == null || ! oldScale.Equals(value) )
                {
                    Notify("ScaleType");
                }

                if ( value != null )
                {
                    value.PropertyChanged += ScaleOnPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Only a change to the scale's Maximum is forwarded: under manual scaling both amplitude
        /// bounds come from it, so bound views must re-read them.
        /// </summary>
        private void ScaleOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
           if ( propertyChangedEventArgs.PropertyName == "Maximum" )
            {
                Change("AmplitudeMaximum");
                Change("AmplitudeMinimum");
            }
        }

        /// <summary>
        /// Falls back to a default-constructed ScaleType when no scale resolves, so callers always
        /// get an object back.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public ScaleType ScaleType { get { return this.Scale != null ? this.Scale.ScaleType : new ScaleType(); } }

        [DataMember, ProtoMember(4)]
        public int NumberOfMajorTicks { get { return numberOfMajorTicks; } set { numberOfMajorTicks = value; } }
        [DataMember, ProtoMember(5)]
        public bool PadAutoScale { get { return padAutoScale; } set { padAutoScale = value; } }
        [DataMember, ProtoMember(6)]
        public string NameId { get { return nameId; } set { nameId = value; } }
        [DataMember, ProtoMember(7)]
        public string Title { get { return title; } set { Set(ref title, value); } }
        [DataMember, ProtoMember(8)]
        public string Name { get { return name; } set { Set(ref name, value); } }
        [DataMember, ProtoMember(9)]
        public Guid PlotId { get { return plotId; } set { Set(ref plotId, value); } }
        /// <summary>
        /// Serialized form of AssetId as a plain Guid; setting it wraps the value in a typed
        /// Guid&lt;IAsset&gt;.
        /// </summary>
        [DataMember, ProtoMember(10)]
        public Guid AssetIdRaw { get { return assetId.RawGuid; } set { AssetId = new Guid<IAsset>(value); } }
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid<IAsset> AssetId { get { return assetId; } set { assetId = value; } }
        [DataMember, ProtoMember(11)]
        public Guid UnitId { get { return unitId; } set { Set(ref unitId, value); } }
        [DataMember, ProtoMember(12)]
        public string AssetPath { get { return assetPath; } set { Set(ref assetPath, value); } }
        [DataMember, ProtoMember(13)]
        public double? PeakAmplitudeMaximum { get { return peakAmplitudeMaximum; } set { Set(ref peakAmplitudeMaximum, value); } }
        [DataMember, ProtoMember(14)]
        public double? PeakAmplitudeMinimum { get { return peakAmplitudeMinimum; } set { Set(ref peakAmplitudeMinimum, value); } }
        [DataMember, ProtoMember(15)]
        public double? PeakMaximumSpeed { get { return peakMaximumSpeed; } set { Set(ref peakMaximumSpeed, value); } }

        #region AggregatePeakholdEndpoints

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double? AggregateAmplitudeMaximum
        {
            get
            {
                return aggregateAmplitudeMaximum;
            }
            // The value is always stored, but only under AutoAll does the setter raise the held
            // peak to at least this value and, when the stored value changed, notify
            // AmplitudeMaximum. Example: with peak 8, an aggregate of 12 makes the peak 12, while
            // an aggregate of 5 leaves it at 8. A null value is stored without touching the peak.
            set
            {
                var changed = Set(ref aggregateAmplitudeMaximum, value);
                var preference = GeneralPreference.GetGlobalPreference();

                if (preference.AutoScaleBehavior == AutoScaleBehaviors.AutoAll)
                {
                    if (value.HasValue)
                    {
                        // A null peak counts as double.MinValue, so the first aggregate value
                        // becomes the peak.
                        this.PeakAmplitudeMaximum = System.Math.Max(value.Value, this.PeakAmplitudeMaximum ?? double.MinValue);
                    }

                    if (changed)
                    {
                        Notify("AmplitudeMaximum");
                    }
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double? AggregateAmplitudeMinimum
        {
            get
            {
                return aggregateAmplitudeMinimum;
            }
            set
            {
                // Mirrors the maximum setter: under AutoAll the held minimum falls to the lower of
                // itself and this value, a null held minimum counting as double.MaxValue.
                var changed = Set(ref aggregateAmplitudeMinimum, value);
                var preference = GeneralPreference.GetGlobalPreference();

                if (preference.AutoScaleBehavior == AutoScaleBehaviors.AutoAll)
                {
                    if (value.HasValue)
                    {
                        this.PeakAmplitudeMinimum = System.Math.Min(value.Value, this.PeakAmplitudeMinimum ?? double.MaxValue);
                    }

                    if (changed)
                    {
                        Notify("AmplitudeMinimum");
                    }
                }
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double? AggregateMaximumSpeed
        {
            get
            {
                return aggregateMaximumSpeed;
            }
            set
            {
                // Unlike the amplitude setters, this one notifies MaximumSpeed under AutoAll even
                // when the stored value did not change.
                Set(ref aggregateMaximumSpeed, value);

                var preference = GeneralPreference.GetGlobalPreference();


                if (preference.AutoScaleBehavior == AutoScaleBehaviors.AutoAll)
                {
                    if (value.HasValue)
                    {
                        this.PeakMaximumSpeed = Math.Max(value.Value, this.PeakMaximumSpeed ?? double.MinValue);
                    }

                    Notify("MaximumSpeed");
                }
            }
        }

        #endregion

        /// <summary>
        /// Shared by every container; the indexer's fallback callback calls into it with no null
        /// check.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public static IAttributeProvider Provider { get; set; }

        /// <summary>
        /// Resolves a property path starting at this container through PropertyResolver; path parts
        /// the resolver hands to the callback are answered by the static Provider, given the owner
        /// as an IParent, the property name and the unit.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public object this[string propertyPath] { get { 
            return PropertyResolver.ResolveProperty(propertyPath, this, (owner, propertyName, uom) => 
                Provider.ResolvePath(owner as IParent, propertyName, uom));
        } }

        /// <summary>
        /// Same resolution, but it can start at another object and its callback always yields null,
        /// so no Provider is involved.
        /// </summary>
        public object GetObject(string propertyPath, object ownerStart = null) {
            return PropertyResolver.ResolveProperty(propertyPath, ownerStart??this, (owner, propertyName, uom) =>
                null
            );
        }

        #region Time plot scales

        /// <summary>
        /// Runtime-only flags set by UpdateAutoScale; every scaling getter reads them.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool AutoScalingX { get { return autoScalingX; } set { Set(ref autoScalingX, value); } }
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool AutoScalingY { get { return autoScalingY; } set { Set(ref autoScalingY, value); } }
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double AmplitudeMaximum
        {
            // Starts from LocalAmplitudeMaximum. When Y is auto-scaled under AutoAll it is widened
            // by the aggregate maximum, and for a manually scaled time plot whose first trace is
            // hydro it is replaced by a window centred on the trace range.
            get
            {
                double result = LocalAmplitudeMaximum;
                var globalPrefs = GeneralPreference.GetGlobalPreference();

                if (IsAutoScalingY() && globalPrefs.AutoScaleBehavior == AutoScaleBehaviors.AutoAll)
                {
                    result = System.Math.Max(result, this.AggregateAmplitudeMaximum ?? double.MinValue);
                }

                // When the plot is hydro, and we are no using 'full-scale', we want to raise the bar above 0, to fill the full trace.
                if (this.Type.HasFlag(PlotTypes.Time) && !IsAutoScalingY() && IsHydroTrace())
                {
                    // Example: traces span 2 to 6, so the midpoint is 4; a LocalAmplitudeMaximum
                    // of 10 gives halfRange 5 and a maximum of 9, while AmplitudeMinimum gives -1,
                    // so the window keeps a width of LocalAmplitudeMaximum but is centred on the
                    // data.
                    var halfRange = 0.5 * LocalAmplitudeMaximum;
                    result = GetTraceRangeMidPoint() + halfRange;
                }

                return result;
            }

            set { Set(ref amplitudeMaximum, value); }
        }

        /// <summary>
        /// Midpoint of the trace extremes, e.g. minimum -2 and maximum 6 give 0.5 * 8 - 2 = 2.
        /// </summary>
        double GetTraceRangeMidPoint()
        {
            var tMax = this.TraceAmplitudeMaximum;
            var tMin = this.TraceAmplitudeMinimum;

            return 0.5 * (tMax - tMin) + tMin;
        }

        /// <summary>
        /// Returns true if the plot is a hydro plot.  Only the first trace is checked and the rest are ignored.
        /// </summary>
        /// <returns>true if the first trace in a plot is of hydro type</returns>
        bool IsHydroTrace()
        {
            if (this.Traces == null || this.Traces.Count == 0)
                return false;

            return this.Traces.First().IsHydro;
        }

        /// <summary>
        /// A missing scale, or one whose bounds are both zero, has no usable range, so the Y axis
        /// is auto-scaled instead of mapped onto it.
        /// </summary>
        static bool ShouldFallBackToAutoScale(Scale scale)
        {
            return scale == null || (scale.Maximum == 0.0 && scale.Minimum == 0.0);
        }

        /// <summary>
        /// True in two cases. Either the AutoScalingY flag is set, some trace holds more than three
        /// samples, and padding is off or the raw trace maximum is nonzero; or the scale is
        /// unusable according to ShouldFallBackToAutoScale, whatever the flag says. Because
        /// &amp;&amp; binds tighter than ||, the scale fallback alone is enough, and every call
        /// resolves Scale from the store.
        /// </summary>
        public bool IsAutoScalingY()
        {
            return AutoScalingY && Traces != null && Traces.Count > 0 && Traces.Any(t => t.DataSamples.Count > 3) && (PadAutoScale == false || RawTraceAmplitudeMaximum != 0) ||
                   ShouldFallBackToAutoScale(this.Scale);
        }

        /// <summary>
        /// X auto-scaling needs only the flag and at least one trace; no sample-count or scale
        /// check applies.
        /// </summary>
        public bool IsAutoScalingX()
        {
            return AutoScalingX && Traces.IsNotNull() && Traces.Count > 0;
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double LocalAmplitudeMaximum
        {
            get
            {
                // When auto-scaling, the seed field is replaced by AutoScaleAmplitudeMaximum. With
                // peak hold on, the result is raised to the held peak and written back, so each
                // read can only keep or raise PeakAmplitudeMaximum until ResetPeakHold.
                double result = localAmplitudeMaximum;
                if (IsAutoScalingY())
                {
				    result = AutoScaleAmplitudeMaximum(result);
                    var pref = GeneralPreference.GetGlobalPreference();
                    if (pref.UsePeakHold)
                    {
                        result = System.Math.Max(result, this.PeakAmplitudeMaximum ?? double.MinValue);
                        this.PeakAmplitudeMaximum = result;
                    }   
                }
                else
                {
                    // On the manual path the scale is usable, so ApplyManualScale fills range; the
                    // trace extremes only choose which sign case applies, and the bound itself
                    // comes from the scale.
                    var maximum = TraceAmplitudeMaximum;
                    var minimum = TraceAmplitudeMinimum;
                    Interval range;
                    ApplyManualScale(this.Scale, maximum, minimum, out range);
                    result = range.End;
                }

                // A NaN result is replaced by a fixed maximum of 10 so the axis keeps a finite
                // bound.
                if (double.IsNaN(result))
                {
                    result = 10;
                }

                return result;
            }

            set
            {
                Set(ref localAmplitudeMaximum, value);
            }
        }

        /// <summary>
        /// Copies the scale, unit, title and asset path from another instance; passing the same
        /// reference does nothing. Assigning Scale moves the property-changed subscription onto the
        /// new scale.
        /// </summary>
        public void Update(Container updatedContainer)
        {
            if (this == updatedContainer) return;

            this.Scale = updatedContainer.Scale;
			this.UnitId = updatedContainer.UnitId;
            this.Title = updatedContainer.Title;
            this.AssetPath = updatedContainer.AssetPath;
        }

		/// <summary>
		/// With traces present and padding on, the interval from the trace minimum to the trace
		/// maximum is passed to AutoScale.Scale with the tick count and plot type, and its End is
		/// used. Without padding the trace maximum is rounded up, e.g. 7.2 becomes 8. With no
		/// traces the caller's default passes through.
		/// </summary>
		double AutoScaleAmplitudeMaximum(double defaultValue)
        {
            double result = defaultValue;

            if (Traces != null && Traces.Any())
            {
                var traceMaxAmplitude = TraceAmplitudeMaximum;
			    if (PadAutoScale)
                {
                    var minimum = TraceAmplitudeMinimum;
                    Interval scale;
                    // When the traces peak at exactly zero, the interval's end comes from
                    // ApplyManualScale's mapping of the bound scale instead of from the traces.
                    if (traceMaxAmplitude == 0.0)
                    {
                        ApplyManualScale(Scale,traceMaxAmplitude,minimum,out scale);
                        result = AutoScale.Scale(new Interval(minimum, scale.End), NumberOfMajorTicks, Type).End;
                    }
                    else
                    {
                        result = AutoScale.Scale(new Interval(minimum, traceMaxAmplitude), NumberOfMajorTicks, Type).End;
                    }
                }
			    else
			    {
			        result = System.Math.Ceiling(traceMaxAmplitude);
			    }
            }

            return result;
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double AmplitudeMinimum
        {
            get
            {
                // Counterpart of AmplitudeMaximum: under AutoAll auto-scaling the aggregate
                // minimum can only lower the result.
                double result = this.LocalAmplitudeMinimum;
                var globalPrefs = GeneralPreference.GetGlobalPreference();

                if (IsAutoScalingY() && globalPrefs.AutoScaleBehavior == AutoScaleBehaviors.AutoAll)
                {
                    result = System.Math.Min(result, this.AggregateAmplitudeMinimum ?? double.MaxValue);
                }

                // Same hydro window as AmplitudeMaximum: the half-width comes from
                // LocalAmplitudeMaximum, not from the minimum, so both bounds sit symmetrically
                // about the trace midpoint.
                if (this.Type.HasFlag(PlotTypes.Time) && !IsAutoScalingY() && IsHydroTrace())
                {
                    var halfRange = 0.5 * LocalAmplitudeMaximum;
                    result = GetTraceRangeMidPoint() - halfRange;
                }

                return result;
            }

            set
            {
                Set(ref amplitudeMinimum, value);
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double LocalAmplitudeMinimum
        {
            get
            {
                // No stored seed is used here. Auto-scaling takes the padded trace minimum and
                // peak hold lowers PeakAmplitudeMinimum, while the manual path passes IsHydroPlot
                // so that air-gap and profile plots take both bounds straight from the scale.
                double result;

                if (IsAutoScalingY())
                {
                    result = AutoScaleAmplitudeMinimum();
                    var pref = GeneralPreference.GetGlobalPreference();
                    if (pref.UsePeakHold)
                    {
                        result = System.Math.Min(result, PeakAmplitudeMinimum ?? double.MaxValue);
                        PeakAmplitudeMinimum = result;
                    }
                }
                else
                {
                    var maximum = TraceAmplitudeMaximum;
                    var minimum = TraceAmplitudeMinimum;
                    Interval range;
                    ApplyManualScale(this.Scale, maximum, minimum, out range, IsHydroPlot());
                    result = range.Start;
                }

                // A NaN result becomes 0.
                if (double.IsNaN(result))
                {
                    result = 0;
                }

                return result;
            }

            set { Set(ref localAmplitudeMinimum, value); }
        }

        /// <summary>
        /// Exact comparison against three plot types, unlike the HasFlag tests elsewhere, so a
        /// combined flag value does not count.
        /// </summary>
        bool IsHydroPlot()
        {
            return (this.Type == PlotTypes.AirGap || this.Type == PlotTypes.StatorProfile ||
                    this.Type == PlotTypes.RotorProfile);
        }


        /// <summary>
        /// Zero unless X auto-scaling is active with traces. In that case it is the fastest trace's
        /// MaximumSpeed, ratcheted into PeakMaximumSpeed under peak hold; the non-empty check means
        /// Max never sees an empty sequence.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double LocalMaximumSpeed
        {
            get
            {
                double result = 0;
                if (AutoScalingX && Traces.IsNotNull() && Traces.Count > 0)
                {
                    result = this.Traces.Select(t => t.MaximumSpeed).Max();
                    var pref = GeneralPreference.GetGlobalPreference();
                    if (pref.UsePeakHold)
                    {
                        result = System.Math.Max(result, this.PeakMaximumSpeed ?? double.MinValue);
                        this.PeakMaximumSpeed = result;
                    }
                }

                return result;
            }
        }
		
		/// <summary>
		/// Extremes over every trace's Y values, or 0 with no traces; unlike TraceAmplitudeMinimum,
		/// traces flagged NoData are included.
		/// </summary>
		[IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public double MinimumY { get { return Traces == null || Traces.Any() == false ? 0 : Traces.Min(t => t.YMinimum); } }
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public double MaximumY { get { return Traces == null || Traces.Any() == false ? 0 : Traces.Max(t => t.YMaximum); } }

        /// <summary>
        /// A zero minimum is returned unpadded, so data starting at zero keeps zero as the floor.
        /// Otherwise the interval from the minimum to the trace maximum goes through
        /// AutoScale.Scale and its Start is used, provided the first trace has samples.
        /// </summary>
        private double AutoScaleAmplitudeMinimum()
        {
            double result = TraceAmplitudeMinimum;

            if (result != 0 && PadAutoScale && Traces.First().DataSamples.Count > 0)
            {
                var maximum = this.TraceAmplitudeMaximum;
                result = AutoScale.Scale(new Interval(result, maximum), NumberOfMajorTicks, Type).Start;
            }

            return result;
        }

        /// <summary>
        /// Applies a default scaling paradigm correspondig to a linerar scale.
        /// In the absence of a linear scale, it returns a method roughly proportional to the max/min.
        /// </summary>
        /// <param name="scale">The scale to which to apply..</param>
        /// <param name="autoScaleMaximum">Maximum value</param>
        /// <param name="autoScaleMinimum">Minimum value</param>
        /// <param name="manualScaleRange">the result</param>
        /// <param name="useScale">Whether to take the range bounds from the scale itself</param>
        /// <returns>true if a manual scale was applied; false if auto-scaling should be used.</returns>
        public static bool ApplyManualScale(Scale scale, double autoScaleMaximum, double autoScaleMinimum, out Interval manualScaleRange, bool useScale = false)
        {
            // Without a usable scale the out value is Interval.Empty, and false tells callers to
            // auto-scale.
            if (ShouldFallBackToAutoScale(scale))
            {
                manualScaleRange = Interval.Empty;
                return false;
            }
            // Both ends stay 0 if none of the sign cases below matches.
            double start = 0;
            double end = 0;

            // All data non-negative: the axis runs from 0, or from the scale's Minimum when
            // useScale is set, up to the scale's Maximum, e.g. data 1..7 with scale maximum 10
            // gives 0..10.
            if (autoScaleMaximum.IsPositive() && autoScaleMinimum >= 0)
            {
                start = useScale ? scale.Minimum : 0;
                end = scale.Maximum;
            }
            else if (autoScaleMaximum <= 0 && autoScaleMinimum.IsNegative())
            {
                // Data non-positive with some negative values: the range is mirrored, so a scale
                // maximum of 10 gives -10..0 unless useScale takes the scale's own bounds.
                start = useScale ? scale.Minimum : -1 * scale.Maximum;
                end = useScale ? scale.Maximum : 0;
            }
            else if (autoScaleMaximum.IsPositive() && autoScaleMinimum.IsNegative())
            {
                // Data straddling zero: the scale's Maximum is split evenly around zero, so a
                // maximum of 10 gives -5..5.
                double bottom = scale.Maximum * 0.5;
                start = useScale ? scale.Minimum : -1 * bottom;
                end = useScale ? scale.Maximum : bottom;
            }
            else if (autoScaleMaximum == 0 && autoScaleMinimum == 0)
            {
                // All-zero data is handled like the non-negative case.
                start = useScale ? scale.Minimum : 0;
                end = scale.Maximum;
            }
            manualScaleRange = new Interval(start, end);
            return true;
        }

        #region Max and Min as per Traces

        /// <summary>
        /// Setting a different value also raises a change for TraceAmplitudeMinimum, which reads
        /// it.
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public double? TraceAmplitudeMinimumOverride { get { return traceAmplitudeMinimumOverride; } set { if ( Set(ref traceAmplitudeMinimumOverride, value) ) { Change("TraceAmplitudeMinimum"); } } }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public double TraceAmplitudeMinimum
        {
            // The lowest AmplitudeMinimum among traces not flagged NoData, or 0 when none has
            // data, lowered further by the override when one is set. Example: traces at -3 and 1
            // with override -5 give -5; with override 0 they give -3.
            get
            {
                if (Traces == null)
                {
                    return 0;
                }

                var tracesWithData = Traces.Where((t) => t.NoData == false).ToList();
                var traceMinimum = tracesWithData.Any() ? tracesWithData.Min(t => t.AmplitudeMinimum) : 0;
                return System.Math.Min(traceMinimum, this.TraceAmplitudeMinimumOverride ?? double.MaxValue);
            }
        }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public double? TraceAmplitudeMaximumOverride { get { return traceAmplitudeMaximumOverride; } set { if (Set(ref traceAmplitudeMaximumOverride, value) ) { Change("TraceAmplitudeMaximum"); } } }

        /// <summary>
        /// Like TraceAmplitudeMaximum but includes NoData traces; IsAutoScalingY uses it to require
        /// a nonzero maximum when padding is on.
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public double RawTraceAmplitudeMaximum
        {
            get
            {
                if ( Traces == null )
                {
                    return 0;
                }
                var traceMaximum = Traces.Any() ? this.Traces.Max(t => t.AmplitudeMaximum) : 0;
                return System.Math.Max(traceMaximum, this.TraceAmplitudeMaximumOverride ?? double.MinValue);
            }
        }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public double TraceAmplitudeMaximum
        {
            // The highest AmplitudeMaximum among traces with data, or 0 if none, raised to the
            // override when that is larger.
            get
            {
                if (Traces == null)
                {
                    return 0;
                }
                var tracesWithData = Traces.Where((t) => t.NoData == false).ToList();
                var traceMaximum = tracesWithData.Any() ? tracesWithData.Max(t => t.AmplitudeMaximum) : 0;
                return System.Math.Max(traceMaximum, this.TraceAmplitudeMaximumOverride ?? double.MinValue);
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double MinimumX
        {
            // Zero without an active record; otherwise the stored minimum is clamped so it never
            // falls below the floor from GetManualXScaleMinimum.
            get
            {
                if (!UseActiveRecord)
                    return 0;

                return System.Math.Max(minimumX, GetManualXScaleMinimum());
            }
            set { Set(ref minimumX, value); }
        }

        /// <summary>
        /// For spectrum plots not showing the full spectrum, the floor is the first trace's X-scale
        /// minimum. Otherwise it mirrors the X maximum below zero, e.g. a maximum of 500 gives
        /// -500. It returns 0 without an active record, traces or an X scale type.
        /// </summary>
        double GetManualXScaleMinimum()
        {
            if (UseActiveRecord && Traces != null && this.Traces.Count > 0 && Traces.First().XScaleType != null)
            {
                // Reads the first SpectrumPreference from the preferences store on each call.
                SpectrumPreference specPref = All.AllStores[Stores.Preferences].All(new SpectrumPreference()).FirstOrDefault();
                if (this.Type.HasFlag(PlotTypes.Spectrum) && false == specPref.IsShowFullSpectrum)
                {
                    return Traces.First().XScaleType.Minimum;
                }
                else
                {
                    return -1 * GetManualXScale();
                }
            }

            return 0;
        }


        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double MaximumX
        {
            // The stored maximum is capped at the first trace's X-scale maximum; when that is
            // unavailable GetManualXScale returns 0, so any non-negative stored value yields 0.
            get
            {
                if (!UseActiveRecord)
                    return 0;

                return System.Math.Min(maximumX, GetManualXScale());
            }
            set { Set(ref maximumX, value); }
        }

        double GetManualXScale()
        {
            if (UseActiveRecord && Traces != null && Traces.Count > 0 && Traces.First().XScaleType != null)
            {
                return Traces.First().XScaleType.Maximum;
            }

            return 0;
        }

        /// <summary>
        /// Spacing between major ticks over the final amplitude range, e.g. -1..9 with four ticks
        /// gives 2.5. A zero span gives 1 so the axis still has a step.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double MajorTick
        {
            get
            {

                var amplitudeMaximum = AmplitudeMaximum;
                var amplitudeMinimum = AmplitudeMinimum;

                double tick = ( amplitudeMaximum - amplitudeMinimum) / NumberOfMajorTicks;

                if (tick == 0)
                {
                    tick = 1;
                }

                return tick;
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double MaximumSpeed
        {
            // The auto path uses the traces' maximum speed, widened by the aggregate under
            // AutoAll. The manual path with an active record uses the Maximum of the first
            // preference ScaleType whose unit is CPM or RPM and whose plot types are all contained
            // in this container's Type; otherwise the result is 0.
            get
            {
                var result = 0.0;

                if (IsAutoScalingX())
                {
                    result = LocalMaximumSpeed;

                    var globalPrefs = GeneralPreference.GetGlobalPreference();
                    

                    if (globalPrefs.AutoScaleBehavior == AutoScaleBehaviors.AutoAll)
                    {
                        result = System.Math.Max(result, this.AggregateMaximumSpeed ?? double.MinValue);
                    }
                }
                else
                {
                    // Scaling is manual so apply all scaling and bounding magic

                    if (UseActiveRecord)
                    {
                        Guid<Unit>[] speedUnitIds = { Unit.CPMId, Unit.RPMId };

                        var mrPrefResult = All.AllStores[Stores.Preferences].All(new ScaleType())
                            .Where(s => speedUnitIds.Contains((Guid<Unit>)s.Unit.Id))
                            .FirstOrDefault(x => Type.HasFlag(x.PlotTypes));

                        if ( mrPrefResult != null )
                            return mrPrefResult.Maximum;
                    }
                }

                return result;
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double MinimumSpeed
        {
            // Auto-scaling X with traces pins the floor at 0. Otherwise the first preference scale
            // whose unit name contains RPM and whose plot types match supplies the floor, clamped
            // to be non-negative.
            get
            {
                if (AutoScalingX && Traces.IsNotNull() && Traces.Count > 0)
                {
                    return 0;
                }
                if ( UseActiveRecord )
                {
                    var mrPrefResult = All.AllStores[Stores.Preferences].All(new ScaleType()).FirstOrDefault(s => s.Unit.Name.Contains("RPM")
                        && Type.HasFlag(s.PlotTypes));
                    
                    if (mrPrefResult != null)
                    {
                        if (mrPrefResult.Minimum < 0)
                        {
                            // The clamp writes 0 into the preference object itself, not only into
                            // the returned value.
                            mrPrefResult.Minimum = 0;
                        }
                        
                        return mrPrefResult.Minimum;
                            
                    }
                }

                return 0;
            }
        }

        #endregion

        /// <summary>
        /// Marked DataMember but ProtoIgnore, so traces travel with data-contract serialization
        /// only; GetBranch loads them separately from the repository.
        /// </summary>
        [DataMember, ProtoIgnore, SubSonicIgnore]
        public ObservableCollection<Trace> Traces { get { return dataTraces; } set { Set(ref dataTraces, value); } }
        
        public override string ToString()
		{
			return NameId + " Container (" + this.Id + ")";
		}

        /// <summary>
        /// The largest trace offset with 0 as the floor, so an empty trace list gives 0 and
        /// negative offsets never win.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public double MaximumOffset
        {
            get
            {
                return Traces.Aggregate(0d, (max, trace) => Math.Max(max, trace.MaximumOffset));
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool HasNoTrace
        {
            get { return Traces == null || this.Traces.Count == 0; }
        }

        /// <summary>
        /// Hands the work to UI.Update at Normal dispatcher priority: both flags are set from the
        /// AutoScales bits and every derived axis property is announced, because each of those
        /// getters reads the flags.
        /// </summary>
        public void UpdateAutoScale(AutoScales autoScale)
        {
            UI.Update(() =>
            {
                AutoScalingX = autoScale.HasFlag(AutoScales.AutoX);
                AutoScalingY = autoScale.HasFlag(AutoScales.AutoY);

                Notify("MajorTick");
                Notify("MaximumSpeed");
                Notify("MinimumSpeed");
                Notify("MaximumX");
                Notify("MinimumX");
                Notify("MaximumY");
                Notify("MinimumY");
                Notify("AmplitudeMaximum");
                Notify("AmplitudeMinimum");
            }, "", DispatcherPriority.Normal);
        }

        /// <summary>
        /// Clears the merged error, then lets each trace consume the new samples with this
        /// container as context. Iterating a ToList copy means changes to Traces during an update
        /// do not invalidate the loop.
        /// </summary>
        public void UpdateTraceData(IList<TimeSeriesData> update, IObjectIndexer config, bool isSynchronous)
        {
            this.containerError = string.Empty;

            foreach (var trace in Traces.ToList())
            {
                trace.UpdateData(update, this, config, isSynchronous);
            }

            // Only synchronous updates re-announce the X bounds here, through the UI dispatcher.
            if (isSynchronous)
                UI.Update(() => { this.Notify("MaximumX"); this.Notify("MinimumX"); }, "", DispatcherPriority.Normal);
        }

        /// <summary>
        /// Refreshes each trace's display, then raises notifications for every derived range, the
        /// offset and the error text, so bound views re-evaluate the getters above, including the
        /// ContainerError rebuild.
        /// </summary>
        public void UpdateTracesUI()
        {
            foreach (var trace in this.Traces)
            {
                trace.UpdateUI();
            }

            Notify("MajorTick");
            Notify("MaximumY");
            Notify("MinimumY");
            Notify("MaximumSpeed");
            Notify("MinimumSpeed");
            Notify("MaximumX");
            Notify("MinimumX");
            Notify("AmplitudeMaximum");
            Notify("AmplitudeMinimum");
            Notify("MajorTick");
            Notify("MaximumOffset");
            Notify("ContainerError");
        }

        /// <summary>
        /// Appends the given traces to the existing list without clearing it or checking for
        /// duplicates; only MaximumOffset is re-announced.
        /// </summary>
        public void UpdateTraces(IEnumerable<Trace> traces)
        {
            traces.Each(t => this.Traces.Add(t));

            Notify("MaximumOffset");
        }

        /// <summary>
        /// Derived from Type: true only for Bode and Polar plots.
        /// </summary>
        public bool IsVectorType
        {
            get
            {
                return (this.Type == PlotTypes.Bode) || 
                       (this.Type == PlotTypes.Polar);
            }

            set
            {
                // no-op setter to avoid deserialization exceptions
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string ContainerError
        {
            // Each read rebuilds the text by merging every trace's TraceError, so it reflects the
            // traces at read time; e.g. trace errors "A; B" and "B;C" give "A; B; C".
            get
            {

                this.containerError = string.Empty;

                Traces.Each(trace =>
                {
                    this.AggregateTraceErrors(trace.TraceError);

                });
                return this.containerError;
            }
        }

        /// <summary>
        /// Null or empty input leaves the error unchanged. Otherwise both strings are split into
        /// trimmed entries, and new entries not already present (exact, case-sensitive match) are
        /// appended in order, so duplicates collapse and first-seen order is kept.
        /// </summary>
        public void AggregateTraceErrors(string newContainerErrors)
        {
            if (newContainerErrors.IsNullOrEmpty())
                return;

            var traceErrors = Container.ParseErrors(this.containerError);
            var newErrors = Container.ParseErrors(newContainerErrors);

            foreach (var newErr in newErrors)
            {
                if ( ! traceErrors.Contains(newErr) )
                {
                    traceErrors.Add(newErr);
                }
            }

            this.containerError = Container.BuildErrorString(traceErrors);
        }

        /// <summary>
        /// Splits on semicolons and drops blank or whitespace-only pieces, e.g. " x ;; y;" gives x
        /// and y.
        /// </summary>
        public static List<string> ParseErrors(string parseIt)
        {
            var splitErrors = parseIt.Split(';');
            var result = new List<string>();

            foreach (var splitError in splitErrors )
            {
                if ( splitError.IsNotNullOrEmpty() && splitError.Trim().IsNotNullOrEmpty())
                    result.Add(splitError.Trim());
            }
            
            return result;
        }

        /// <summary>
        /// Joins trimmed entries with "; " and no trailing separator, and an empty list gives an
        /// empty string, so its output parses back through ParseErrors into the same entries.
        /// </summary>
        public static string BuildErrorString(List<string> actualExisting)
        {
            string result = string.Empty;

            for (int i=0; i<actualExisting.Count ; i++)
            {
                result += actualExisting[i].Trim();

                if ( actualExisting.Count - 1 != i )
                {
                    result += "; ";
                }
            }

            return result;
        }

        #region Calculated UI Display

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public ManualObservableCollection<ChartValueDisplay> Label
        {
            get { return label; }
            // Every assignment recomputes AuxLabel and LabelTime from the new labels through
            // UpdateAuxInfo, even when the same collection is set again.
            set
            {
                Set(ref label, value);
                UpdateAuxInfo();
            }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public DateTime LabelTime
        {
            get { return labelTime; }
            set { Set(ref labelTime, value); }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public IList<ChartValueDisplay> AuxLabel
        {
            // Filters on every read, dropping frequency markers, points outside
            // MinimumX..MaximumX, and points with a zero X or Y; because the X window is re-read
            // each time, the visible set follows later changes to the X bounds.
            get
            {
                return (auxLabel ?? new List<ChartValueDisplay>())
                    .Where(x => x.IsFreqMarker == false)
                    .Where(x => x.XDouble >= this.MinimumX && x.XDouble <= this.MaximumX)
                    .Where(x => x.XDouble != 0 && x.YDouble != 0) // Remove orbitals with a 0 coordinate
                    .ToList();
            }
            // A null assignment is stored as an empty list.
            set { Set(ref auxLabel, value ?? new List<ChartValueDisplay>()); }
        }

        #endregion

        #region Parent Technical Debt

        /// <summary>
        /// Alias for PlotId, tagged by the Parent attribute with Plot as the parent type.
        /// </summary>
        [SubSonicIgnore, IgnoreDataMember, ProtoIgnore]
       [Parent(typeof(Plot)), DualPurpose("PlotId")]
        public Guid ParentId
        {
            get { return PlotId; }
            set { PlotId = value; }
        }

        public Record GetParent()
        {
            // Returns the resolved plot, or null when none resolves.
            return Parent.IsNotNull() ? Parent : null;
        }
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        
        public Plot Parent
        {
            // Looked up in Store by PlotId; the setter only caches the given plot and leaves
            // PlotId unchanged, so it does not reparent the container.
            get { return Resolve(() => Store.Single<Plot>(PlotId)); }
            set { Cache(value); }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public object RelativeId
        {
            // NameId serves as the container's identifier relative to its parent.
            get { return NameId; }
        }

        #endregion

        #region ASSET PARENT
        /// <summary>
        /// Asset reference backed by AssetId; the explicit IParent version below returns it as a
        /// raw Guid.
        /// </summary>
        [ProtoIgnore, SubSonicIgnore, IgnoreDataMember]
        public Guid<IAsset> ChildId
        {
            get { return AssetId; }
            set { AssetId = value; }
        }

        [ProtoIgnore, SubSonicIgnore, IgnoreDataMember]
        Guid IParent.ChildId
        {
            get { return ChildId.RawGuid; }
        }

        #endregion

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Container>(this);
        }

        /// <summary>
        /// Empty without traces. Otherwise it is the scale unit's display name, with the first
        /// trace's sub-unit appended after a space when both are non-empty, e.g. "mm" and "pk" give
        /// "mm pk".
        /// </summary>
        public string GetUnitAndSubunit()
        {
            var result = string.Empty;
            var trace = Traces.FirstOrDefault();

            if( trace != null )
            {
                var subunit = trace.SubUnitName;
                result = this.ScaleType.Unit.DisplayName;

                if( !string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(subunit))
                    result = result + " " + subunit;
            }
            
            return result;
        }

        #endregion
        public void InvalidateContainer()
        {
            // "Item[]" is the property name WPF bindings use for indexers, so this makes every
            // binding through this[...] re-read.
            Change("Item[]");
        }

        /// <summary>
        /// AuxLabel receives every label that is not a main header. LabelTime is chosen from
        /// samples whose status differs from the translated "Invalid" text: the current time when
        /// there are no labels or no valid samples, otherwise the selected line's sample time,
        /// otherwise the first valid sample's time.
        /// </summary>
        public void UpdateAuxInfo()
        {
            AuxLabel = label == null
            ? new List<ChartValueDisplay>()
            : label.Where(c => !c.IsMainHeader).ToList();

            // Statuses are compared with translated text, so the match depends on the active
            // translation.
            var invalid = StringExtensions.Translate("Invalid");

            var isVectorContainer = label == null || !label.Any(x => x.Sample != null && x.Sample.ActiveStatus != invalid);
            var zeroVectorSample  = label?.FirstOrDefault(x => x.IsLineSelected && x.Sample.ActiveStatus != invalid);

            LabelTime = isVectorContainer ? DateTime.Now : zeroVectorSample?.Sample.DateTime ?? label.FirstOrDefault(x => x.Sample != null && x.Sample.ActiveStatus != invalid).Sample.DateTime;
        }

        /// <summary>
        /// Clears the held extremes so that the next reads of the Local getters start peak hold
        /// afresh from current data, then announces the three dependent values.
        /// </summary>
        public void ResetPeakHold()
        {
            PeakAmplitudeMinimum = default(double?);
            PeakAmplitudeMaximum = default(double?);
            PeakMaximumSpeed = default(double?);
            Change("AmplitudeMaximum");
            Change("AmplitudeMinimum");
            Change("MaximumSpeed");
        }

        /// <summary>
        /// Equivalent means the same kind of container for the same asset under the same name,
        /// whatever the Ids are.
        /// </summary>
        public bool IsEquivalent(Container other)
        {
            // NameId is compared with string ==, which is ordinal and case-sensitive, and AssetId
            // is compared by its typed value.
            return other != null && other.Type == this.Type && other.AssetId == this.AssetId && other.NameId == this.NameId;
        }

        /// <summary>
        /// Copies the persisted settings, Id included, straight into backing fields, so no property
        /// setter runs. Traces, aggregates, overrides, auto-scale flags and labels are not copied,
        /// so the clone starts with the field initializer's empty trace list.
        /// </summary>
        public override T Clone<T>()
        {
            return (T) (object) new Container
            {
                Id = Id,
                type = type,
                scaleId = scaleId,
                numberOfMajorTicks = numberOfMajorTicks,
                padAutoScale = padAutoScale,
                nameId = nameId,
                title = title,
                name = name,
                plotId = plotId,
                assetId = assetId,
                unitId = unitId,
                assetPath = assetPath,
                peakAmplitudeMaximum = peakAmplitudeMaximum,
                peakAmplitudeMinimum = peakAmplitudeMinimum,
                peakMaximumSpeed = peakMaximumSpeed
            };
        }
    }
}
