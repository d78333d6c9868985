namespace Normevex.Core.Domain.CMS
{
    using Setpoint.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media;
    using SubSonic.SqlGeneration.Schema;
    using ProtoBuf;

    /// <summary>
    /// Used to display the values of a chart point in the footer area.
    /// </summary>
    public sealed class ChartValueDisplay : Record, IDisposable, INameId
    {
        // private backing fields
        private Trace trace;

        /// <summary>
        /// Backing field for DeltaX; the setter also raises a change for AbsDeltaX, since that
        /// value is derived from this field.
        /// </summary>
        private double deltaX = 0.0;

        /// <summary>
        /// Starts Collapsed so that a new instance stays hidden until a caller makes it visible.
        /// The Visibility getter can still override this value when the sample is missing or
        /// fabricated.
        /// </summary>
        private Visibility visibility = Visibility.Collapsed, cursorVisibility;

        private DataSample sample;
        private List<VisualIntercept> traceIntercepts;
        private Point point;
        private Point origin;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChartValueDisplay"/> class.
        /// </summary>
        public ChartValueDisplay()
        {
            // A placeholder sample at DateTime.MinValue with value 0 keeps Sample non-null, so the
            // X and Y getters return text instead of empty values before the first real sample
            // arrives.
            this.sample = new DataSample(DateTime.MinValue, 0);
            this.Visibility = Visibility.Collapsed;
            this.TraceIntercepts = new List<VisualIntercept>();
        }

        /// <summary>
        /// Gets or sets a value indicating whether is the page header for chart X.
        /// </summary>
        public bool IsMainHeader { get; set; } = true;

        /// <summary>
        /// Gets or sets the brush used to display the Trace curve
        /// </summary>
        public Brush Brush { get; set; }

        /// <summary>
        /// Gets or sets the foreground to display the cursor text
        /// </summary>
        public Brush CursorForeground { get; set; }

        /// <summary>
        /// Gets or sets the Trace that this source index displays values for
        /// </summary>
        public Trace Trace
        {
            get => this.trace;
            set
            {
                // A null assignment is ignored, so the current trace is kept. XValue, YValue and
                // the other getters read Trace.XPath and Trace.YPath without a null check.
                if (value.IsNotNull())
                {
                    this.trace = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the display order
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Gets or sets the sideband number (if any) 1-7.
        /// </summary>
        public int SidebandNumber { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether has a speed value
        /// </summary>
        public bool HasSpeed { get; set; }

        public string CursorName { get; set; }

        public Guid TypeId { get; set; }

        public string NameId { get; set; }

        public bool IsLabel { get; set; }

        public bool IsOverlayLabel { get; set; }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool IsFreqMarker => this.Trace?.IsFreqMarker ?? false;

        /// <summary>
        /// Gets or sets a value indicating whether is the last ChartValueDisplay instance to display a Trace value.
        /// </summary>
        public bool IsLast { get; set; }

        /// <summary>
        /// Gets or sets the change in the x-axis from its previously entered point, used only for values displayed in the cursor function
        /// </summary>
        public double DeltaX
        {
            get => this.deltaX;
            set
            {
                this.deltaX = value;
                // AbsDeltaX has no setter and cannot raise its own change, so it is raised here
                // with DeltaX. For example, setting -2.5 makes bindings read back 2.5.
                this.Change("DeltaX");
                this.Change("AbsDeltaX");
            }
        }

        /// <summary>
        /// Gets the change in the x-axis from its previously entered point, used only for values displayed in the cursor function
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public double AbsDeltaX => Math.Abs(this.deltaX);

        /// <summary>
        /// Gets or sets the visibility of the cursor
        /// </summary>
        public Visibility CursorVisibility
        {
            get => cursorVisibility;
            set
            {
                // Sample is raised again so that bindings which depend on the cursor state refresh
                // their sample text.
                this.Set(ref cursorVisibility, value);
                this.Change("Sample");
            }
        }

        /// <summary>
        /// Gets a value indicating whether show a speed value
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Visibility ShowSpeed
        {
            get
            {
                if (!this.HasSpeed)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Value is visible
        /// </summary>
        public Visibility Visibility
        {
            get
            {
                // A null sample or a fabricated sample always hides the value, whatever was
                // stored. Assigning Visible therefore has no effect until a real sample is set.
                if (this.Sample?.IsFabricated ?? true)
                {
                    return Visibility.Collapsed;
                }

                return visibility;
            }

            set
            {
                // IsLast is raised here as well, because bindings that depend on the last entry
                // must refresh when visibility changes.
                this.Set(ref this.visibility, value);
                this.Change("IsLast");
            }
        }

        public DataSample Sample
        {
            get => sample;
            set
            {
                // The effective Visibility and ShowSpeed follow the sample, so both are raised
                // after it changes. Visibility depends on IsFabricated.
                this.Set(ref sample, value);

                this.Change("ShowSpeed");
                this.Change("Visibility");
            }
        }

        /// <summary>
        /// Gets or sets a list of the intercepts of this Trace at the data cursor
        /// </summary>
        public List<VisualIntercept> TraceIntercepts
        {
            get => this.traceIntercepts;
            set
            {
                this.Set(ref this.traceIntercepts, value);
                // Set may already raise this change; the explicit call makes sure bindings also
                // refresh here.
                this.Change("TraceIntercepts");
            }
        }

        /// <summary>
        /// Gets or sets the X,Y point the chart it displays. This is the point on the morph curve corresponding to the Y axis when in multi view and to the displayed curve in normal view
        /// </summary>
        public Point Point
        {
            get => this.point;
            set
            {
                // X and Y are derived from point and have no setters, so their changes are raised
                // here.
                this.Set(ref this.point, value);
                this.Change("X");
                this.Change("Y");
            }
        }

        /// <summary>
        /// Gets the X axis value of the source point
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public double X => this.point.X;

        /// <summary>
        /// Gets the Y axis value of the source point
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public double Y => this.point.Y;

        /// <summary>
        /// Gets the string format of the X axis value at the cursor.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string XValue
        {
            get
            {
                if (this.Sample == null)
                {
                    return string.Empty;
                }

                // This line needs a non-null Trace. The date format uses the UI culture, while
                // numbers use the F3 format, for example 12.3456 becomes "12.346".
                var xvalue = this.Sample.GetXValue(this.Trace.XPath);

                if (xvalue.IsDateTime)
                {
                    return xvalue.DateTimeValue.ToString(SetpointDateTimeFormat.PlotTimeFormat, Thread.CurrentThread.CurrentUICulture);
                }
                else
                {
                    return xvalue.DoubleValue.ToString("F3");
                }
            }
        }

        /// <summary>
        /// Gets the X axis value of the sample at the cursor
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public double XDouble => this.Sample?.GetXValueAsDouble(this.Trace.XPath) ?? 0;

        /// <summary>
        /// Gets the string format of the Y axis value at the cursor.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string YValue
        {
            get
            {
                // A null sample gives an empty string rather than "0.000", unlike YDouble, which
                // falls back to 0.
                var value = this.Sample?.GetYValue(this.Trace.YPath);
                return value?.ToString("F3") ?? string.Empty;
            }
        }

        /// <summary>
        /// Gets the Y axis value of the sample at the cursor
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public double YDouble => this.Sample?.GetYValue(this.Trace.YPath) ?? 0;

        /// <summary>
        /// Gets or sets the Data Space(Chart) value of the header origin
        /// </summary>
        public Point Origin
        {
            get => this.origin;
            set => this.Set(ref this.origin, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether line selected for data editing
        /// </summary>
        public bool IsLineSelected { get; set; }

        /// <summary>
        /// Disposes of this object
        /// </summary>
        public void Dispose()
        {
            // This goes through the Trace setter, which ignores null, so the trace reference is
            // kept. Sample does become null, and Visibility then reports Collapsed.
            this.Trace = null;
            this.Sample = null;
        }
    }
}
