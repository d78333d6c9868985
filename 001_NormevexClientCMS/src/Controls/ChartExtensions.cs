/*
 * Extension helpers for LightningChart. One runs a batch of chart changes between BeginUpdate and
 * EndUpdate. Others map a spectrum's Z value onto a waterfall row index, using the time axis value
 * for PV spectrograms and speed otherwise. The last builds a map from sample index to frequency.
 */
using Arction.WPF.LightningChartUltimate;
using Arction.WPF.LightningChartUltimate.Series3D;
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Controls;

namespace Normevex.Client.CMS.Controls
{
    public static class ChartExtensions
    {
        public static void SuspendLayout(this LightningChartUltimate chart, Action action)
        {
            // A null chart skips the action entirely instead of running it unbatched.
            if (chart == null)
                return;

            chart.BeginUpdate();
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Failures in the action are logged and swallowed, so EndUpdate still runs and the
                // caller never sees the exception.
                ex.Log("Arction UI operation failed");
            }
            finally
            {
                try
                {
                    chart.EndUpdate();
                }
                catch
                {
                    //chart might not have had a BeginUpdate() before it (viewport width/height warnings for example)
                }
            }
        }

        public static int FindSpectrumZRow(this ArctionPlotControl chart, WaterfallSeries3D waterfallSeries, DataListLite spectrumSamples)
        {
            double spectrumZValue = chart.GetSpectrumZValue(spectrumSamples);

            // Rows are spread evenly over the Z axis range. With minimum 0, maximum 1000 and SizeZ
            // 11, each row spans 100, so a Z value of 349 gives 3.49 and rounds to row 3.
            // Math.Round uses banker's rounding, so 250 gives row 2.
            var zRange = chart.GetZMaximum() - chart.GetZMinimum();
            var rowFrequency = zRange / (waterfallSeries.SizeZ-1);
            int row = (int)Math.Round((spectrumZValue - chart.GetZMinimum()) / rowFrequency);
            // Values outside the axis range are clamped to the first or last row.
            if (row < 0)
                row = 0;
            if (row > waterfallSeries.SizeZ - 1)
                row = waterfallSeries.SizeZ - 1;
            return row;
        }

        public static double GetZMaximum(this ArctionPlotControl chart) => chart.LightningChart.View3D.ZAxisPrimary3D.Maximum;

        public static double GetZMinimum(this ArctionPlotControl chart) => chart.LightningChart.View3D.ZAxisPrimary3D.Minimum;

        public static double GetSpectrumZValue(this ArctionPlotControl chart, DataListLite spectrumSamples)
        {
            return chart.PlotType == PlotTypes.PVSpectrogram
                ? chart.LightningChart.View3D.ZAxisPrimary3D.DateTimeToAxisValue(spectrumSamples.DateTime)
                : spectrumSamples.Speed;
        }

        public static bool IsInvalidZRow(in SurfacePoint pointOnRow)
        {
            // A point with a zero Z or a zero Y value counts as invalid.
            return pointOnRow.Z == 0 || pointOnRow.Y == 0d;
        }

        public static Dictionary<int, double> LineFrequencyMap(this DataListLite spectrum, bool includeZero = false)
        {
            var frequencyMap = new Dictionary<int, double>();
            // Keys are the original sample indices, so skipped zero frequencies leave gaps.
            // Frequencies 0, 5, 10 give {1:5, 2:10}, or {0:0, 1:5, 2:10} with includeZero.
            for (int i = 0; i < spectrum.Samples.Count; i++)
            {
                if (!includeZero)
                {
                    if (spectrum.Samples[i].Frequency != 0)
                        frequencyMap[i] = spectrum.Samples[i].Frequency;
                }
                else
                {
                    frequencyMap[i] = spectrum.Samples[i].Frequency;
                }

            }
            return frequencyMap;
        }
    }
}
