/*
 * Turns a pointer position, key press or refresh request into a set of chart labels: one label per
 * trace where a vertical line at the chosen X crosses that trace, plus an optional vertical-line
 * label. Each public entry point first stores the host in `Host`, and every helper reads the
 * traces, screen mapping and label objects from it. Points are found by walking each trace's
 * non-fabricated samples in screen space and interpolating between neighbours that straddle the
 * target X. `SelectOnePerTrace` then keeps one intercept per trace, and `GetLabels` fills in the
 * host's label objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Setpoint.Core.Extensions;
using Setpoint.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Controls.Cursors
{
    public class SimpleCursor : ICursorType
    {
        /// <summary>
        /// Created once per process by `Guid.NewGuid`, so the id differs between runs; it
        /// identifies this cursor type's labels for the host.
        /// </summary>
        public static readonly Guid SimpleType = Guid.NewGuid();
        /// <summary>
        /// Passed as the cursor type id to `Host.GetLabel` for the vertical-line label, which keeps
        /// it apart from the per-trace labels that use `CursorTypeId`.
        /// </summary>
        public static readonly Guid VerticalLine = Guid.NewGuid();
        public ICursorHost Host;

        public SimpleCursor()
        {
            AddVertical = true;
            Template = "CrossHair";
            VerticalTemplate = "VerticalLine";
            Name = "Simple";
            CursorTypeId = SimpleType;
            IsActive = true;
        }

        public bool IsActive { get; set; }
        public bool AddVertical { get; set; }
        public string Template { get; set; }
        public string VerticalTemplate { get; set; }
        public string Name { get; set; }
        public Guid CursorTypeId { get; set; }
        public List<ChartValueDisplay> CursorLines { get; set; }
        public bool RefreshAll { get; set; }

        /// <summary>
        /// With `search` true, the click snaps to the nearest trace point first. If there are no
        /// traces this yields (0,0). The X of the resolved point then drives the per-trace
        /// intercepts.
        /// </summary>
        public IEnumerable<ChartValueDisplay> Click(ICursorHost host,
            Point target,
            bool search = true,
            bool useVertical = false)
        {
            Host = host;
            RefreshAll = false;
            var closest = search ? FindClosest(target, useVertical).Point : target;
            var intercepts = FindIntercepts(closest);
            var result = GetLabels(intercepts);
            return result;
        }

        /// <summary>
        /// A key code of 0 with a focused sample just redraws at the focus. Without a focus nothing
        /// is returned. Otherwise `CursorSearch` steps from the focused sample on the focused
        /// trace.
        /// </summary>
        public virtual IEnumerable<ChartValueDisplay> PressKey(ICursorHost host, int keys)
        {
            Host = host;
            if (keys == 0 && host.Focus != null)
            {
                return Refresh(host);
            }

            if (host.Focus == null)
                return new List<ChartValueDisplay>();
            var search = new CursorSearch(host);
            var nextSample = search.FindIntercept(host.Focus.Item2, host.Focus.Item3, keys);
            var pos = nextSample != null
                ? host.ToScreenCoordinates(host.Focus.Item3, nextSample, Host.GetSeriesControl(host.Focus.Item3))
                : new Point();
            // On the focused trace, intercepts are ranked by squared tick distance to the stepped
            // sample; every other trace gets `double.MaxValue`. Ties then fall back to screen
            // distance, so the reference time comes from the focused trace. If no sample was
            // found, pos is (0,0) and all ranks are equal.
            var intercepts = FindIntercepts(pos,
                x => x.Trace.Id == host.Focus.Item3.Id && nextSample != null
                    ? (nextSample.DateTime.Ticks - x.Sample.DateTime.Ticks)*(nextSample.DateTime.Ticks - x.Sample.DateTime.Ticks)
                    : double.MaxValue);
            var labels = GetLabels(intercepts);
            return labels;
        }

        public virtual IEnumerable<ChartValueDisplay> Refresh(ICursorHost host, bool lastSample = false)
        {
            Host = host;
            List<ChartValueDisplay> labels;
            // Three modes in priority order: each trace's last real sample, the stored focus, then
            // defaults (which may set a focus and come back here).
            if (lastSample)
            {
                var samples = LastSamples();
                labels = GetLabels(samples);
            }
            else if (host.Focus != null)
            {
                var points = host.ToScreenCoordinates(host.Focus.Item3, host.Focus.Item2, host.GetSeriesControl(host.Focus.Item3));
                var intercepts = FindIntercepts(points);
                labels = GetLabels(intercepts);
            }
            else
            {
                labels = LoadDefaults().ToList();
            }
            return labels;
        }

        protected virtual List<ChartValueDisplay> GetLabels(
            List<Tuple<Point, DataSample, Trace>> intercepts,
            int order = 0)
        {
            var result = new List<ChartValueDisplay>();
            // Sorting by `SortKey` makes label order, and the choice of trace for the vertical
            // line, independent of distance order.
            intercepts = intercepts.OrderBy(i => i.Item3.SortKey).ToList();
            if (AddVertical && intercepts.Any())
            {
                // The vertical line prefers the first intercept whose sample carries the Mid
                // status flag, otherwise it falls back to the first trace's intercept.
                var intercept = intercepts.FirstOrDefault(x => ShouldBeVisible(x.Item2)) ?? intercepts.First();
                var verticalLabel = Host.GetLabel(intercept.Item3, Name, VerticalLine, order);
                verticalLabel.Order = order;
                verticalLabel.Point = intercept.Item1;
                verticalLabel.NameId = VerticalTemplate;
                verticalLabel.IsLabel = false;
                verticalLabel.Sample = intercept.Item2;
                result.Add(verticalLabel);
            }
            foreach (var intercept in intercepts)
            {
                var label = Host.GetLabel(intercept.Item3, Name, CursorTypeId, order);
                label.Sample = intercept.Item2;
                label.Order = order;

                UI.Update(()=>label.Point = intercept.Item1); // allow hypertrace to adjust intercept 
                label.NameId = Template;
                label.IsLabel = true;
                label.Point = intercept.Item1;
                label.Visibility = ShouldBeVisible(label.Sample) ? Visibility.Visible : Visibility.Collapsed;
                label.TraceIntercepts = new List<VisualIntercept>
                {
                    new VisualIntercept
                    {
                        // The intercept offset is relative to the label's own Y, e.g. `Point.Y`
                        // 120 with `label.Y` 100 gives (0, 20).
                        Pos = new Point(0, label.Point.Y-label.Y),
                        Brush = label.Brush,
                        Amplitude = label.Sample.Double,
                        Frequency = label.Sample.Frequency,
                    }
                };
                result.Add(label);
            }
            return result;
        }

        protected static bool ShouldBeVisible(DataSample sample)
        {
            // Only samples flagged Mid count as visible; a null sample is always hidden.
            return sample != null && EnumExtensions.HasFlag(sample.Status, DataStatus.Mid);
        }

        protected IList<Trace> GetTraces()
        {
            // Frequency markers and calibration lines are never cursor targets.
            return Host.GetConfig().Where(x => !x.IsFreqMarker && x.LineStyle != LineStyle.CalibrationLine).ToList();
        }

        protected virtual List<Tuple<Point, DataSample, Trace>> LastSamples()
        {
            var result = new List<Tuple<Point, DataSample, Trace>>();
            var traces = GetTraces();
            if (traces.Any())
            {
                foreach (var trace in traces)
                {
                    // The last non-fabricated sample is cloned before being handed to a label, so
                    // the label holds its own copy.
                    var sample = trace.DataSamples != null ? trace.DataSamples.LastOrDefault(x => x != null && !x.IsFabricated) : null;
                    if (sample != null)
                    {
                        sample = sample.Clone();
                        var pos = Host.ToScreenCoordinates(trace, sample, Host.GetSeriesControl(trace));
                        result.Add(Tuple.Create(pos, sample, trace));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// By default candidates are ranked by squared screen distance to `point`. `FindAllClosest`
        /// gathers every crossing on every trace, and the filter reduces the result to one per
        /// trace.
        /// </summary>
        protected List<Tuple<Point, DataSample, Trace>> FindIntercepts(
            Point point,
            Func<Intercept, object> orderBy = null)
        {
            if (orderBy == null)
                orderBy = x => x.DistanceSquared;
            var traces = GetTraces();
            if (!traces.Any())
            {
                return new List<Tuple<Point, DataSample, Trace>>();
            }

            var closest = FindAllClosest(point, orderBy, traces);
            return FilterListToOnePerTrace(closest);
        }

        protected virtual IList<Intercept> FindAllClosest(Point point,
            Func<Intercept, object> orderBy,
            IList<Trace> traces)
        {
            // `ThenBy` on distance breaks ties left by a custom ordering such as the tick ranking
            // from `PressKey`.
            return
                traces.SelectMany(t => FindXAxisIntercepts(point, t))
                    .OrderBy(orderBy)
                    .ThenBy(x => x.DistanceSquared)
                    .ToList();
        }

        protected static SolidColorBrush GetBrush()
        {
            // The cursor colour is stored as a long in the palette and decoded to a colour.
            var encoded = new Palette().GetCursorColor();
            var color = encoded.DecodeFromLong();
            var result = new SolidColorBrush(color);
            return result;
        }

        protected virtual List<Tuple<Point, DataSample, Trace>> FilterListToOnePerTrace(IList<Intercept> closest)
        {
            // The final list is re-sorted by screen distance whatever ordering was used to pick
            // the reference time.
            return
                SelectOnePerTrace(closest)
                    .OrderBy(c => c.DistanceSquared)
                    .Select(c => Tuple.Create(c.Point, c.Sample, c.Trace))
                    .ToList();
        }

        protected IList<Intercept> FindXAxisIntercepts(Point target,
            Trace trace)
        {
            // A trace with no usable samples adds no intercept at all, not even the placeholder
            // below.
            if (trace.DataSamples == null || !trace.DataSamples.Any(ds => ds != null && !ds.IsFabricated))
            {
                return new List<Intercept>();
            }

            DataSample priorSample = null;
            var priorPos = new Point();
            var control = Host.GetSeriesControl(trace);
            var results = new List<Intercept>();
            bool betweenSample = false;

            for (int i = 0; i < trace.DataSamples.Count; i++)
            {
                var sample = trace.DataSamples[i];
                if (sample == null || sample.IsFabricated) continue;
                var pos = Host.ToScreenCoordinates(trace, sample, control);
                Point closest;
                DataSample interpolatedSample;
                // Consecutive screen positions bracket the target X as judged by
                // `SpeedFinder.Between`. For example, samples at X 20 and 30 with target X 25 give
                // a point and sample interpolated halfway.
                if (priorSample != null && SpeedFinder.Between(pos.X, priorPos.X, target.X))
                {
                    interpolatedSample = PointInterpolater.InterpolateSampleByRatio(priorSample, sample, priorPos.X, pos.X, target.X);
                    closest = PointInterpolater.InterpolatedPoint(priorPos, pos, target.X);
                    betweenSample = true;
                }
                else
                {
                    // Samples that don't bracket the target only advance the window; the prior
                    // sample must always be the previous real sample.
                    priorSample = sample;
                    priorPos = pos;
                    continue;
                }

                var ptx = closest.X - target.X;
                var pty = closest.Y - target.Y;
                // Squared distance avoids a square root, e.g. target (25,40) and crossing (25,50)
                // give 0 + 100 = 100.
                var ptd = ptx*ptx + pty*pty;
                results.Add(new Intercept(closest, interpolatedSample, trace, ptd));
                priorSample = sample;
                priorPos = pos;
            }
            if (!betweenSample)
            {
                // With no crossing, the trace still contributes a placeholder at the target. It is
                // dated at the last real sample and given the worst distance, so it sorts last by
                // default but can still be chosen per trace.
                results.Add(new Intercept(target, new DataSample(priorSample.DateTime), trace, double.MaxValue));
            }
            return results;
        }

        private Intercept FindClosest(Point point,
            bool useVertical)
        {
            var traces = GetTraces();
            var intercepts = traces.Select(t => FindClosest(point, t, useVertical));
            // `Intercept` is a value type, so nullable marks "no traces". `intercepts` is lazy and
            // is enumerated once here and again in the fallback.
            Intercept? intercept = null;
            if (traces.Any())
            {
                intercept = intercepts.OrderBy(x => x.DistanceSquared).First();
            }
            // Given we always show one marker at least we provide a marker and frequency...
            if (useVertical && intercept != null && intercept.Value.Sample == null)
            {
                intercept = traces.Select(t => FindClosest(point, t, false)).OrderBy(x => x.DistanceSquared).FirstOrDefault();
            }
            // An empty chart yields a zero intercept at (0,0) with no sample or trace.
            return intercept ?? new Intercept(new Point(), null, null, 0);
        }

        private Intercept FindClosest(Point target,
            Trace trace,
            bool useVertical)
        {
            var distance = double.MaxValue;
            var intercept = new Intercept(new Point(), null, null, double.MaxValue);
            // Index-based walking needs a concrete list of the real samples, without nulls or
            // fabricated entries.
            var samples = trace.DataSamples != null ? trace.DataSamples.Where(ds => ds != null && !ds.IsFabricated).ToList() : new List<DataSample>();
            if (!samples.Any()) return intercept;

            DataSample sample;
            DataSample priorSample = null;
            Point priorPos = new Point();
            Point pos;
            var control = Host.GetSeriesControl(trace);
            for (var i = 0; i <= samples.Count - 1; i++)
            {
                sample = samples[i];
                pos = Host.ToScreenCoordinates(trace, sample, control);
                double sqrd;
                // Interpolated crossings are always candidates. Raw sample points are added only
                // when `useVertical` is false, so vertical mode snaps purely along X.
                if (priorSample != null && SpeedFinder.Between(pos.X, priorPos.X, target.X))
                {
                    var closest = PointInterpolater.InterpolatedPoint(priorPos, pos, target.X);
                    var x = closest.X - target.X;
                    var y = closest.Y - target.Y;
                    sqrd = x*x + y*y;
                    if (sqrd < distance)
                    {
                        var interpolatedSample = PointInterpolater.InterpolateSampleByRatio(priorSample, sample, priorPos.X, pos.X, target.X);
                        distance = sqrd;
                        intercept = new Intercept(closest, interpolatedSample, trace, sqrd);
                    }
                }
                // Raw points compete on true 2D distance, so a sample just off the vertical line
                // can beat a farther crossing.
                if (!useVertical)
                {
                    var x = pos.X - target.X;
                    var y = pos.Y - target.Y;
                    sqrd = x*x + y*y;

                    if (sqrd < distance)
                    {
                        distance = sqrd;
                        intercept = new Intercept(pos, sample, trace, sqrd);
                    }
                }
                priorSample = sample;
                priorPos = pos;
            }
            return intercept;
        }

        protected static List<Intercept> SelectOnePerTrace(IList<Intercept> closest)
        {
            // Intercepts without a sample are ignored; if none has one, there is nothing to show.
            if (closest.All(x => x.Sample == null))
            {
                return new List<Intercept>();
            }
            // The reference time comes from the first sampled intercept in the caller's order.
            // Each trace then keeps the intercept whose sample time is nearest to it, which keeps
            // all labels at one moment.
            var target = closest.First(x => x.Sample != null).Sample.DateTime;
            return closest.Where(x => x.Sample != null).GroupBy(x => x.Trace).Select(g => g.OrderBy(x => Math.Abs(x.Sample.DateTime.Ticks - target.Ticks)).FirstOrDefault()).ToList();
        }

        protected IEnumerable<ChartValueDisplay> LoadDefaults()
        {
            var result = new List<ChartValueDisplay>();
            // Labels are requested per trace in configuration order until one is visible with a
            // sample.
            foreach (var trace in GetTraces())
            {
                // we don't want a trace per pole
                if ((trace.TraceTitle == "AutomatedPolesTrace") || (trace.TraceTitle == "UserDefinedPolesTrace"))
                {
                    continue;
                }
                var order = 1;
                // Order 0 is used for names starting Sideband, Simple or Difference; all other
                // names get order 1.
                if (Name.StartsWith("Sideband") || Name.StartsWith("Simple") || Name.StartsWith("Difference"))
                {
                    order = 0;
                }
                var label = Host.GetLabel(trace, Name, CursorTypeId, order);
                // The host may have no label for a trace, which is skipped.
                if (label == null) continue;
                label.IsLabel = true;
                label.NameId = Template;
                result.Add(label);
                // get the first cursor to display
                if (label.Visibility == Visibility.Visible && label.Sample != null)
                {
                    // The first visible label becomes the focus. The refresh then takes the focus
                    // path, so labels gathered so far are replaced rather than returned.
                    Host.Focus = Tuple.Create(label.Point, label.Sample, label.Trace);
                    return Refresh(Host);
                }
            }
            return result;
        }
    }
}
