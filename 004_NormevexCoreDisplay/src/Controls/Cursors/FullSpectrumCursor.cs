using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Normevex.CoreDisplay.Controls.Cursors
{
    /// <summary>
    /// Crosshair cursor that, on a two-sided spectrum, adds a mirrored label at the opposite
    /// frequency.
    /// </summary>
    public class FullSpectrumCursor : SimpleCursor
    {

        /// <summary>
        /// Default Constructor
        /// </summary>
        public FullSpectrumCursor()
        {
            Template = "CrossHairNoSync";
        }


        /// <summary>
        /// Assembles the labels to be added to the chart
        /// </summary>
        /// <param name="intercepts">The collection of intercepts to compute from</param>
        /// <param name="order">Denotes the way the labels will be displayed</param>
        /// <returns></returns>
        protected override List<ChartValueDisplay> GetLabels(List<Tuple<Point, DataSample, Trace>> intercepts, int order = 0)
        {
            var labels = new List<ChartValueDisplay>(base.GetLabels(intercepts, order));
            if (intercepts.Any())
            {
                // A trace whose first sample has a negative frequency is taken to be two-sided.
                if (intercepts.First().Item3.DataSamples.First().Frequency < 0)
                {
                    // Mirror point: a cursor at 120 Hz adds a label at -120 Hz at the same
                    // amplitude, and the reverse.
                    var point = Host.ToScreenCoordinates(intercepts.First().Item3, -1 * intercepts.First().Item2.Frequency, intercepts.First().Item2.Double);
                    labels.Append(base.GetLabels(FindIntercepts(point), 1));
                }
            }
            // Ordered by frequency so the negative label comes before the positive one.
            labels = labels.OrderBy(r => r.Sample.Frequency).ToList();
            return labels;
        }

        /// <summary>
        /// Returns the keys negated when the focused sample lies at a negative frequency
        /// </summary>
        /// <param name="keys">The current index</param>
        /// <returns></returns>
        protected override int GetKeys(int keys)
        {
            if(Host.Focus != null)
            {
                // Keys are reversed on the negative half, since moving away from zero there means
                // decreasing frequency.
                if (Host.Focus.Item2.Frequency < 0)
                {
                    return -1 * keys;
                }
            }
            
            return keys;
        }
    }
}
