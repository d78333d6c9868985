using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Setpoint.Core.Client.Helpers;
using Container = Normevex.Core.Domain.CMS.Container;

namespace Normevex.Client.CMS.Controls
{
    /// <summary>
    ///     The traces that share one Y axis of a plot, keyed by Title (see GetTraceTitle), and the
    ///     Minimum and Maximum of that axis worked out from their data and scale.
    /// </summary>
    public class AxisRange : INotifyPropertyChanged
    {
        private const int DefaultNumberOfMajorTicks = 5;

        /// <summary>
        ///     The traces on this axis.
        /// </summary>
        public readonly List<Trace> traces = new List<Trace>();

        private string title = string.Empty;
        private Container container;
        private bool alwaysAutoScale;
        private bool isHidden;
        private bool isReversed;
        private bool padAxisScales;
        private bool capXScaleAtDataRangeMinMax;
        private double divisor;

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        public string Title
        {
            get { return title; }
            set { Set(ref title, value ?? string.Empty, nameof(Title)); }
        }

        /// <summary>
        ///     The plot's container; its scaling settings apply to this axis.
        /// </summary>
        public Container Container
        {
            get { return container; }
            set
            {
                container = value;
                UpdateRanges();
            }
        }

        public List<Trace> Traces
        {
            get { return traces; }
        }

        public bool NoTraces
        {
            get { return traces.Count == 0; }
        }

        /// <summary>
        ///     The scale type of the first trace; empty when there is none.
        /// </summary>
        public ScaleType ScaleType
        {
            get { return traces.FirstOrDefault()?.ScaleType ?? ScaleType.Empty; }
        }

        /// <summary>
        ///     The unit of the first trace; null when there is none.
        /// </summary>
        public Unit Unit
        {
            get { return traces.FirstOrDefault()?.Unit; }
        }

        public bool AlwaysAutoScale
        {
            get { return alwaysAutoScale; }
            set
            {
                if (Set(ref alwaysAutoScale, value, nameof(AlwaysAutoScale)))
                    UpdateRanges();
            }
        }

        public bool IsHidden
        {
            get { return isHidden; }
            set { Set(ref isHidden, value, nameof(IsHidden)); }
        }

        public bool IsReversed
        {
            get { return isReversed; }
            set { Set(ref isReversed, value, nameof(IsReversed)); }
        }

        /// <summary>
        ///     Rounds an automatic scale out to a tick interval.
        /// </summary>
        public bool PadAxisScales
        {
            get { return padAxisScales; }
            set
            {
                if (Set(ref padAxisScales, value, nameof(PadAxisScales)))
                    UpdateRanges();
            }
        }

        /// <summary>
        ///     Keeps an automatic scale within the minimum and maximum of the scale type.
        /// </summary>
        public bool CapXScaleAtDataRangeMinMax
        {
            get { return capXScaleAtDataRangeMinMax; }
            set
            {
                if (Set(ref capXScaleAtDataRangeMinMax, value, nameof(CapXScaleAtDataRangeMinMax)))
                    UpdateRanges();
            }
        }

        /// <summary>
        ///     When above 0, Minimum and Maximum are widened to whole multiples of it (360 for phase).
        /// </summary>
        public double Divisor
        {
            get { return divisor; }
            set
            {
                if (Set(ref divisor, value, nameof(Divisor)))
                    UpdateRanges();
            }
        }

        /// <summary>
        ///     True when the axis takes the manual scale of its first trace rather than its data.
        /// </summary>
        public bool IsManualScaled
        {
            get
            {
                if (AlwaysAutoScale || NoTraces || (container != null && container.AutoScalingY))
                    return false;

                return Container.ApplyManualScale(traces[0].Scale, DataMaximum, DataMinimum, out _);
            }
        }

        public double Minimum
        {
            get { return GetScale().Start; }
        }

        public double Maximum
        {
            get { return GetScale().End; }
        }

        private double DataMinimum
        {
            get
            {
                var withData = traces.Where(t => t.NoData == false).ToList();
                return withData.Any() ? withData.Min(t => t.AmplitudeMinimum) : 0;
            }
        }

        private double DataMaximum
        {
            get
            {
                var withData = traces.Where(t => t.NoData == false).ToList();
                return withData.Any() ? withData.Max(t => t.AmplitudeMaximum) : 0;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        ///     The title of the axis a trace goes on: the display name of its scale type's unit.
        /// </summary>
        public static string GetTraceTitle(Trace trace)
        {
            return trace.ScaleType.Unit?.DisplayName ?? string.Empty;
        }

        public void Add(Trace trace)
        {
            if (trace == null || traces.Contains(trace))
                return;

            traces.Add(trace);
            trace.PropertyChanged += OnTracePropertyChanged;
            ChangeTraces();
        }

        /// <summary>
        ///     Removes the trace; false when it was not on this axis.
        /// </summary>
        public bool Remove(Trace trace)
        {
            if (trace == null || !traces.Remove(trace))
                return false;

            trace.PropertyChanged -= OnTracePropertyChanged;
            ChangeTraces();
            return true;
        }

        public void Clear()
        {
            traces.ForEach(t => t.PropertyChanged -= OnTracePropertyChanged);
            traces.Clear();
            ChangeTraces();
        }

        private Interval GetScale()
        {
            var minimum = DataMinimum;
            var maximum = DataMaximum;

            Interval scale;
            if (IsManualScaled)
            {
                Container.ApplyManualScale(traces[0].Scale, maximum, minimum, out scale);
            }
            else
            {
                scale = new Interval(minimum, maximum);
                if (PadAxisScales)
                {
                    var ticks = container != null && container.NumberOfMajorTicks > 0 ? container.NumberOfMajorTicks : DefaultNumberOfMajorTicks;
                    scale = AutoScale.Scale(scale, ticks, container?.Type ?? PlotTypes.Trend);
                }

                if (CapXScaleAtDataRangeMinMax && !NoTraces)
                {
                    var scaleType = ScaleType;
                    scale = new Interval(Math.Max(scale.Start, scaleType.Minimum), Math.Min(scale.End, scaleType.Maximum));
                }
            }

            if (Divisor > 0)
            {
                scale = new Interval(Math.Floor(scale.Start / Divisor) * Divisor, Math.Ceiling(scale.End / Divisor) * Divisor);
            }

            return scale;
        }

        private void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Trace.AmplitudeMinimum) || e.PropertyName == nameof(Trace.AmplitudeMaximum) ||
                e.PropertyName == nameof(Trace.Scale) || string.IsNullOrEmpty(e.PropertyName))
            {
                UpdateRanges();
            }
        }

        private void ChangeTraces()
        {
            OnPropertyChanged(nameof(NoTraces));
            OnPropertyChanged(nameof(ScaleType));
            OnPropertyChanged(nameof(Unit));
            UpdateRanges();
        }

        /// <summary>
        ///     Tells the bound axes that the scale may have changed.
        /// </summary>
        public void UpdateRanges()
        {
            OnPropertyChanged(nameof(IsManualScaled));
            OnPropertyChanged(nameof(Minimum));
            OnPropertyChanged(nameof(Maximum));
        }

        private bool Set<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
