/*
 * Turns a screen position or a key press into cursor labels for chart traces. Each entry point
 * stores the host, finds where the traces meet the cursor, and passes the result to GetLabels. It
 * finds points by walking each trace's real samples in screen space, interpolating where a segment
 * spans the target X, and keeping one intercept per trace. Refresh and LoadDefaults can call each
 * other through Host.Focus: LoadDefaults sets a focus and then calls Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Setpoint.Core.Domain.CMS;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.Controls.Cursors;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public class SimpleCursor : ICursorType
    {
        /// <summary>
        /// The value comes from Guid.NewGuid in a static initializer, so it is the same within one
        /// process but different on each run.
        /// </summary>
        public static readonly Guid SimpleType = Guid.NewGuid();

        public static readonly Guid VerticalLine = Guid.NewGuid();

        public bool IsActive { get; set; }

        public bool AddVertical { get; set; }

        public string Template { get; set; }

        public string VerticalTemplate { get; set; }

        public string Name { get; set; }

        public Guid CursorTypeId { get; set; }

        public List<ChartValueDisplay> CursorLines { get; set; }

        /// <summary>
        /// Click, PressKey and Refresh each set this before any other work, because GetTraces,
        /// GetLabels and the search helpers all read it.
        /// </summary>
        protected ICursorHost Host;

        /// <summary>
        /// This class only writes this flag, setting it to false on each Click.
        /// </summary>
        public bool RefreshAll { get; set; }

        public SimpleCursor()
        {
            AddVertical = true;
            Template = "CrossHair";
            VerticalTemplate = "VerticalLine";
            Name = "Simple";
            CursorTypeId = SimpleType;
            IsActive = true;
        }

        public IEnumerable<ChartValueDisplay> Click(ICursorHost host, Point target, bool searchForPoint = true, bool useVertical = false)
        {
            Host = host;
            RefreshAll = false;
            // With searchForPoint the click snaps to the nearest point on any trace; without it
            // the raw click position is used as the probe.
            var point = searchForPoint ? FindClosest(target, useVertical).Point : target;
            var intercepts = FindIntercepts(point);
            return GetLabels(intercepts);
        }

        public virtual IEnumerable<ChartValueDisplay> PressKey(ICursorHost host, int keys)
        {
            Host = host;

            // A key value of 0, or a missing focus, only redraws.
            if (keys == 0 || host.Focus == null)
            {
                return Refresh(host);
            }

            // The search starts from the focused sample and trace, and GetKeys lets subclasses
            // remap the key value first.
            var nextSample = new CursorSearch(host).FindIntercept(host.Focus.Item2, host.Focus.Item3, GetKeys(keys));
            var point = host.ToScreenCoordinates(host.Focus.Item3, nextSample);
            // For the focused trace the sort key is the squared tick gap to nextSample, and every
            // other trace gets double.MaxValue. This puts the focused trace's intercept first, so
            // its time becomes the anchor in SelectOnePerTrace. For example, ticks 1000 against
            // 990 give 100.
            var intercepts = FindIntercepts(point, x => x.Trace.Id == host.Focus.Item3.Id ? (nextSample.DateTime.Ticks - x.Sample.DateTime.Ticks) * (nextSample.DateTime.Ticks - x.Sample.DateTime.Ticks) : double.MaxValue);
            return GetLabels(intercepts);
        }

        /// <summary>
        /// There are three cases: the last real sample of each trace, a re-probe at the current
        /// focus, or the per-trace defaults.
        /// </summary>
        public virtual IEnumerable<ChartValueDisplay> Refresh(ICursorHost host, bool lastSample = false)
        {
            Host = host;
            if (lastSample)
            {
                var lastSamples = LastSamples();
                return GetLabels(lastSamples);
            }
            if (host.Focus != null)
            {
                var point = host.ToScreenCoordinates(host.Focus.Item3, host.Focus.Item2);
                var intercepts = FindIntercepts(point);
                return GetLabels(intercepts);
            }
            // LoadDefaults may set Host.Focus and then come back here, which then takes the focus
            // branch.
            return LoadDefaults().ToList();
        }

        /// <summary>
        /// The result starts with one optional vertical line, followed by one label per intercept
        /// in trace SortKey order.
        /// </summary>
        protected virtual List<ChartValueDisplay> GetLabels(List<Tuple<Point, DataSample, Trace>> intercepts, int order = 0)
        {
            var labels = new List<ChartValueDisplay>();
            intercepts = intercepts.OrderBy(i => i.Item3.SortKey).ToList();

            if (AddVertical && intercepts.Any())
            {
                // This prefers the first intercept whose sample is valid, so the shared line sits
                // on a visible point. If none is valid, the first intercept is used.
                var one = intercepts.FirstOrDefault(x => ShouldBeVisible(x.Item2)) ?? intercepts.First();
                // adding the vertical line, one for all axes
                var hLine = Host.GetLabel(one.Item3, Name, VerticalLine, order);
                hLine.Order = order;
                hLine.Point = one.Item1;
                hLine.NameId = VerticalTemplate;
                hLine.IsLabel = false;
                hLine.Sample = one.Item2;
                labels.Add(hLine);
            }

            foreach (var intercept in intercepts)
            {
                // GetTraces already drops traces with IsFreqMarker, but this also skips traces
                // whose LineStyle is FreqMarker.
                if ((intercept.Item3.LineStyle == (int)LineStyle.FreqMarker)) continue;

                var label = Host.GetLabel(intercept.Item3, Name, CursorTypeId, order);
                label.Sample = intercept.Item2;
                label.Order = order;
                Normevex.Core.Client.UI.Update(() => label.Point = intercept.Item1);
                label.NameId = Template;
                label.IsLabel = true;
                label.Point = intercept.Item1;
                label.Visibility = ShouldBeVisible(label.Sample) ?
                    Visibility.Visible : Visibility.Collapsed;
                
                
                // Pos holds only the vertical offset of the intercept from the label's own Y, with
                // X fixed at 0.
                label.TraceIntercepts = new List<VisualIntercept> { new VisualIntercept { Pos = new Point(0, label.Point.Y - label.Y), Brush = label.Brush, Amplitude = label.Sample.Double,Frequency = label.Sample.Frequency } };

                labels.Add(label);
            }
            return labels;
        }

        protected static bool ShouldBeVisible(DataSample sample)
        {
            // A sample shows only if it exists and carries the Valid status flag.
            return sample != null && sample.Status.HasFlag(DataStatus.Valid);
        }

        /// <summary>
        /// This is the identity here, and PressKey uses it as the hook for subclasses.
        /// </summary>
        protected virtual int GetKeys(int keys)
        {
            return keys;
        }

        protected IList<Trace> GetTraces()
        {
            return Host.GetConfig().Where(x => !x.IsFreqMarker).ToList();
        }

        protected virtual List<Tuple<Point, DataSample, Trace>> LastSamples()
        {
            var positions = new List<Tuple<Point, DataSample, Trace>>();
            var traces = GetTraces();
            if (traces.Any())
            {

                foreach (var trace in traces)
                {
                    // The last non-null, non-fabricated sample is taken, and its Clone, not the
                    // trace's own object, goes into the result. Traces with no such sample are
                    // skipped.
                    var sample = trace.DataSamples.LastOrDefault(x => x != null && !x.IsFabricated);
                    if (!sample.IsNotNull()) continue;
                    sample = sample.Clone();
                    var point = Host.ToScreenCoordinates(trace, sample);
                    positions.Add(Tuple.Create(point, sample, trace));
                }
            }
            return positions;
        }

        protected List<Tuple<Point, DataSample, Trace>> FindIntercepts(Point point,
            Func<Intercept, object> orderBy = null)
        {
            // If no ordering is given, candidates are ranked by squared screen distance to the
            // probe point.
            orderBy = orderBy ?? (x => x.DistanceSquared);

            var traces = GetTraces();
            if (traces.Any())
            {
                var closest = FindAllClosest(point, orderBy, traces);
                return FilterListToOnePerTrace(point, closest);
            }
            return new List<Tuple<Point, DataSample, Trace>>();
        }
        protected virtual IList<Intercept> FindAllClosest(Point point, Func<Intercept, object> orderBy,
            IList<Trace> traces)
        {
            // Every trace's crossings are merged into one list, sorted by orderBy with squared
            // distance as the tiebreaker.
            return traces.SelectMany(t => FindXAxisIntercepts(point, t)).OrderBy(orderBy).ThenBy(x => x.DistanceSquared).ToList();
        }
        /// <summary>
        /// The bytes of code come from BitConverter in platform byte order: bytes 0, 1 and 2 become
        /// R, G and B, and byte 3 becomes alpha. The upper four bytes are ignored.
        /// </summary>
        public System.Windows.Media.Color ConvertToColor(long code)
        {
            var asBytes = BitConverter.GetBytes(code);
            return new System.Windows.Media.Color()
            {
                A = asBytes[3],
                R = asBytes[0],
                G = asBytes[1],
                B = asBytes[2]
            };
        }
        public virtual System.Windows.Media.SolidColorBrush GetBrush()
        {
            var code = new Palette().GetCursorColor();
            var color = ConvertToColor(code);
            return new System.Windows.Media.SolidColorBrush(color);
        }
        /// <summary>
        /// After one intercept per trace is chosen, the list is reordered by squared distance,
        /// nearest first, and flattened to tuples.
        /// </summary>
        protected virtual List<Tuple<Point, DataSample, Trace>> FilterListToOnePerTrace(Point point, IList<Intercept> closest)
        {
            closest = SelectOnePerTrace(point, closest);

            return closest.OrderBy(c => c.DistanceSquared).Select(c => Tuple.Create(c.Point, c.Sample, c.Trace)).ToList();
        }

        /// <summary>
        /// This picks the single nearest intercept over all traces. With no traces it returns a
        /// default Intercept whose Point is (0,0).
        /// </summary>
        private Intercept FindClosest(Point point, bool useVertical)
        {
            var traces = GetTraces();
            var closest = traces.Select(t => FindClosest(point, t, useVertical));
            Intercept? closestPoint = null;

            if (traces.Any())
            {
                closestPoint = closest.OrderBy(x => x.DistanceSquared).First();
            }

            // The vertical search only accepts crossings of the target X. If the best one has no
            // sample, the search runs again allowing raw sample points.
            if (useVertical && closestPoint.HasValue && closestPoint.Value.Sample == null)
            {
                closestPoint = traces.Select(t => FindClosest(point, t, false)).OrderBy(x => x.DistanceSquared).FirstOrDefault();
            }
            return closestPoint ?? new Intercept();
        }

        /// <summary>
        /// This yields an interpolated intercept for each segment whose ends SpeedFinder.Between
        /// matches against the target X. If there is no such segment, it yields one placeholder
        /// instead.
        /// </summary>
        protected IEnumerable<Intercept> FindXAxisIntercepts(Point target, Trace trace)
        {
            var beyondTarget = false;
            var traceSamples = trace.DataSamples != null
                ? trace.DataSamples.Where(ds => ds != null && !ds.IsFabricated).ToList()
                : new List<DataSample>();
            if (!traceSamples.Any()) yield break;


            DataSample previousSample = null;
            var previousPoint = new Point();
            for (var i = 0; i <= traceSamples.Count - 1; i++)
            {
                var nextSample = traceSamples[i];

                var currentPoint = Host.ToScreenCoordinates(trace, nextSample);
                if (previousSample != null && SpeedFinder.Between(currentPoint.X, previousPoint.X, target.X))
                {
                    // Add a calculation that's needed in order to get decent data to return
                    var toYield = PointInterpolater.InterpolateSampleByRatio(previousSample, nextSample, previousPoint.X, currentPoint.X, target.X);

                    var yieldPoint = PointInterpolater.InterpolatedPoint(previousPoint, currentPoint, target.X);
                    beyondTarget = true;
                    var distX = yieldPoint.X - target.X;
                    var distY = yieldPoint.Y - target.Y;
                    // For example, an interpolated point at (10,20) and a target at (10,25) give 0
                    // + 25 = 25.
                    var distS = distX * distX + distY * distY;
                    yield return new Intercept(yieldPoint, toYield, trace, distS);
                }
                previousSample = nextSample;
                previousPoint = currentPoint;
            }
            // The placeholder sits at the target with a zero-valued sample stamped now and
            // distance double.MaxValue, so any real crossing sorts ahead of it.
            if (!beyondTarget) yield return new Intercept(target, new DataSample(DateTime.Now, 0), trace, double.MaxValue);
        }

        /// <summary>
        /// This scans consecutive real samples of one trace and keeps the candidate with the
        /// smallest squared distance. An interpolated point is used where the segment spans the
        /// target X, and otherwise the raw sample point, unless useVertical is set.
        /// </summary>
        private Intercept FindClosest(Point target, Trace trace, bool useVertical)
        {
            var closestDistance = double.MaxValue;
            // This is returned unchanged, with a null sample and trace, if the trace has no real
            // samples or no candidate is found.
            var closestIntercept = new Intercept(new Point(), null, null, double.MaxValue);

            var traceSamples = trace.DataSamples != null
                ? trace.DataSamples.Where(ds => ds != null && !ds.IsFabricated).ToList()
                : new List<DataSample>();
            if (!traceSamples.Any()) return closestIntercept;

            DataSample previousSample = null;
            var previousPoint = new Point();
            for (var i = 0; i <= traceSamples.Count - 1; i++)
            {
                var nextSample = traceSamples[i];
                var currentPoint = Host.ToScreenCoordinates(trace, nextSample);

                DataSample toAdd = null;
                Point pointToReturn;
                if (previousSample != null && SpeedFinder.Between(currentPoint.X, previousPoint.X, target.X))
                {
                    // Add a calculation that's needed in order to get decent data to return
                    toAdd = PointInterpolater.InterpolateSampleByRatio(previousSample, nextSample, previousPoint.X, currentPoint.X, target.X);
                    pointToReturn = PointInterpolater.InterpolatedPoint(previousPoint, currentPoint, target.X);
                }
                else if (useVertical)
                {
                    previousSample = nextSample;
                    previousPoint = currentPoint;
                    continue;
                }
                else
                {
                    toAdd = nextSample;
                    pointToReturn = currentPoint;
                }
                var distX = pointToReturn.X - target.X;
                var distY = pointToReturn.Y - target.Y;
                var distS = distX * distX + distY * distY;
                // The comparison is strict, so on equal distances the earliest sample in the trace
                // wins.
                if (distS < closestDistance)
                {
                    closestDistance = distS;
                    closestIntercept = new Intercept(pointToReturn, toAdd, trace, distS);
                }

                previousSample = nextSample;
                previousPoint = currentPoint;
            }

            return closestIntercept;
        }

        /// <summary>
        /// The time of the first intercept with a sample becomes the anchor, and each trace keeps
        /// the intercept nearest that time in ticks. For example, with an anchor of 500 and
        /// candidates at 480 and 530, the one at 480 is kept. Intercepts with no sample are
        /// dropped, and an empty input gives an empty list.
        /// </summary>
        protected List<Intercept> SelectOnePerTrace(Point point, IList<Intercept> closest)
        {
            var add = new List<Intercept>();
            if (closest.Any(x=>x.Sample != null))
            {
                var target = closest.First(x => x.Sample != null).Sample.DateTime;
                foreach (var trace in closest.Where(x => x.Sample != null).GroupBy(x => x.Trace))
                {
                    add.Add(trace.OrderBy(x => Math.Abs(x.Sample.DateTime.Ticks - target.Ticks)).FirstOrDefault());
                }
            }

            return add;
        }

        protected IEnumerable<ChartValueDisplay> LoadDefaults()
        {

            var traces = GetTraces();
            var labels = new List<ChartValueDisplay>();
            foreach (var trace in traces)
            {
                var order = 1;
                // Only cursors named Sideband or Simple request order 0; other names request order
                // 1.
                if (Name == "Sideband" || Name == "Simple") order = 0;
                var label = Host.GetLabel(trace, Name, CursorTypeId, order);
                label.IsLabel = true;
                label.NameId = Template;
                labels.Add(label);
                // The first visible default label that has a sample becomes the focus, and the
                // result is rebuilt through Refresh instead of returning the default labels.
                if ((label.Visibility == Visibility.Visible) && (label.Sample != null))
                {
                    Host.Focus = new Tuple<Point, DataSample, Trace>(label.Point, label.Sample, label.Trace);
                    return Refresh(Host);
                }
            }
            return labels;
        }
    }
}
