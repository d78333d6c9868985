/*
 * Marks the highest local peaks of each configured trace. Every interior sample that is strictly
 * above both of its neighbours counts as a peak. The peaks are ranked by value, and the top Count
 * of them are each passed to the base cursor's labelling with an increasing order index.
 */
using System;
using System.Windows;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using Normevex.Core.Extensions;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    public class MaximumCursor:SimpleCursor
    {
        /// <summary>
        /// Guid.NewGuid runs once per process start, so this id tells maximum cursors apart from
        /// other cursor types only within a single run.
        /// </summary>
        public static readonly Guid MaximumType = Guid.NewGuid();

        public Int32 Count { get; set; }

        public MaximumCursor()
        {   
            AddVertical = false;
            Count = 1;
            this.CursorTypeId = MaximumType;
            this.Name = "Maximum";
            this.Template = "TopLine";
            this.IsActive = false;
        }

        protected override List<ChartValueDisplay> GetLabels(List<Tuple<Point, DataSample, Trace>> intercepts, Int32 order = 0)
        {
            List<ChartValueDisplay> chartValues = new List<ChartValueDisplay>();
            foreach (Trace trace in Host.GetConfig())
            {
                Int32 counter = 0;
                List<DataSample> peaks = new List<DataSample>();
                // The bounds skip the first and last sample, which lack a neighbour, so traces
                // with fewer than three samples give no peaks; flat tops fail the strict
                // comparisons. For samples 1, 3, 2, 5, 4 the peaks are 3 and 5.
                for(Int32 i = 1; i < trace.DataSamples.Count - 1; i++)
                {
                    DataSample left = trace.DataSamples[i-1];
                    DataSample current = trace.DataSamples[i];
                    DataSample right = trace.DataSamples[i+1];

                    if (left != null && current != null && right != null && left.Double < current.Double && current.Double > right.Double)
                    {
                        peaks.Add(current);
                    }
                }

                // With Count 1 only the largest peak, 5 in the example above, is labelled; counter
                // restarts at 0 for each trace.
                foreach (DataSample peak in peaks.OrderByDescending(x => x.Double).Take(Count))
                {
                    chartValues.Append(base.GetLabels(new List<Tuple<Point, DataSample, Trace>>() { Tuple.Create(Host.ToScreenCoordinates(trace, peak), peak, trace) }, counter++));
                }
            }

            return chartValues;
        }
    }
}
