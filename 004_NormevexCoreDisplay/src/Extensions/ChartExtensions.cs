/*
 * Extension helpers for a LightningChart-based plot control and the data it plots. SuspendLayout
 * batches chart changes between BeginUpdate and EndUpdate. FindSpectrumZRow combines
 * GetSpectrumZValue with the primary Z axis bounds to map a spectrum onto a waterfall row. Tuple
 * accessors give names to positional items, and (-1, -1, -1) marks a point as uninitialized.
 */
using System;
using System.Collections.Generic;
using Arction.WPF.LightningChartUltimate;
using Arction.WPF.LightningChartUltimate.Axes;
using Arction.WPF.LightningChartUltimate.Series3D;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Controls;

namespace Normevex.CoreDisplay.Extensions
{
  public static class ChartExtensions
  {
    public static void SuspendLayout(this LightningChartUltimate chart, Action action)
    {
      // With a null chart the action is not run at all.
      if (chart is null)
        return;

      chart.BeginUpdate();
      try
      {
        action();
      }
      catch(Exception e)
      {
        // Exceptions are logged and swallowed, so callers never see a failure from the action.
        e.Log("Arction UI operation failed");
      }
      finally{
        // Placed in finally so the chart always leaves update mode, even after the action throws.
        chart.EndUpdate();
      }
    }

    public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> collection, int n)
    {
      if (collection == null)
        throw new ArgumentNullException("collection");
      if (n < 0)
        throw new ArgumentOutOfRangeException("n", "n must be 0 or greater");
      // Keeps a sliding window of at most n items while enumerating the whole source eagerly. For
      // example, 1..5 with n = 2 yields {4, 5}, and n = 0 yields an empty list.
      LinkedList<T> lastItems = new LinkedList<T>();
      foreach (var x in collection)
      {
        lastItems.AddLast(x);
        if (lastItems.Count > n)
          lastItems.RemoveFirst();
      }
      return lastItems;
    }

    /// <summary>
    ///   Checks if the point args are initialized to prevent charting
    ///   points that are at position 0
    /// </summary>
    public static bool PointInitialized(this SeriesPoint3D point)
    {
      // -1 on any axis counts as unset, matching GetUninitializedPoint. A real point with a single
      // -1 coordinate is also reported as uninitialized.
      return point.X != -1 && point.Y != -1 && point.Z != -1;
    }

    /// <summary>
    ///   Gets an uninitialized point so that we can use it in logic
    /// </summary>
    public static SeriesPoint3D GetUninitializedPoint(this ArctionPlotControl chart)
    {
      return new SeriesPoint3D(-1, -1, -1);
    }

    public static bool ChartReady(this ArctionPlotControl chart)
    {
      // Logs a warning and returns false when either the chart or its 3D view is missing.
      if (chart.lightningChart.IsNull() || chart.lightningChart.View3D.IsNull())
      {
        Log.AtWarning("Arction chart is not ready!");
        return false;
      }

      return true;
    }

    public static int FindSpectrumZRow(this ArctionPlotControl chart,
                                       WaterfallSeries3D waterfallSeries,
                                       DataListLite spectrumSamples)
    {
      var spectrumZValue = GetSpectrumZValue(chart, spectrumSamples);
      var zRange = GetZMaximum(chart) - GetZMinimum(chart);
      // Axis units per row. For an axis of 0..100 with SizeZ 11, each row is 10 units, so a Z
      // value of 37 gives 3.7, which rounds to row 4.
      var sizeMultiplier = zRange / (waterfallSeries.SizeZ - 1);

      // Math.Round uses banker's rounding by default, so 2.5 becomes row 2.
      var selectedRow = (int)Math.Round((spectrumZValue - GetZMinimum(chart)) / sizeMultiplier);
      // Clamps values outside the axis range to the first or last row.
      if (selectedRow < 0)
        selectedRow = 0;
      if (selectedRow > waterfallSeries.SizeZ - 1)
        selectedRow = waterfallSeries.SizeZ - 1;

      return selectedRow;
    }

    public static double GetZMaximum(this ArctionPlotControl chart)
    {
      AxisZ3D zAxis = chart.lightningChart.View3D.ZAxisPrimary3D;
      return zAxis.Maximum;
    }

    public static double GetZMinimum(this ArctionPlotControl chart)
    {
      AxisZ3D zAxis = chart.lightningChart.View3D.ZAxisPrimary3D;
      return zAxis.Minimum;
    }

    public static double GetSpectrumZValue(this ArctionPlotControl chart,
                                           DataListLite spectrumSamples)
    {
      AxisZ3D zAxis = chart.lightningChart.View3D.ZAxisPrimary3D;
      // Waterfall plots place spectra by timestamp converted to an axis value, while other plot
      // types use the sample's speed.
      return chart.PlotType == PlotTypes.Waterfall ? zAxis.DateTimeToAxisValue(spectrumSamples.DateTime) : spectrumSamples.Speed;
    }

    /// <summary>
    /// Tuple layout: Item1 is the clear flag, Item2 the trace id, Item3 the samples, Item4 the time
    /// range, and in the six-item form Item5 the name and Item6 the point id.
    /// </summary>
    public static bool HasSpectrums(this Tuple<bool, Guid, List<DataSample>, Range<DateTime>> dataTuple)
    {
      return dataTuple.Item3.Count > 0;
    }

    public static bool HasSpectrums(this Tuple<bool, Guid, List<DataSample>, Range<DateTime>, string, Guid> dataTuple)
    {
      return dataTuple.Item3.Count > 0;
    }

    public static bool ClearDataSignaled(
      this Tuple<bool, Guid, List<DataSample>, Range<DateTime>, string, Guid> dataTuple) =>
      dataTuple.Item1;

    public static bool ClearDataSignaled(this Tuple<bool, Guid, List<DataSample>, Range<DateTime>> dataTuple) =>
      dataTuple.Item1;

    public static List<DataSample> WaveformDataStream(
      this Tuple<bool, Guid, List<DataSample>, Range<DateTime>, string, Guid> dataTuple) =>
      dataTuple.Item3;

    public static List<DataSample> WaveformDataStream(
      this Tuple<bool, Guid, List<DataSample>, Range<DateTime>> dataTuple) =>
      dataTuple.Item3;

    public static Guid TraceId(this Tuple<bool, Guid, List<DataSample>, Range<DateTime>, string, Guid> dataTuple) =>
      dataTuple.Item2;

    public static Guid TraceId(this Tuple<bool, Guid, List<DataSample>, Range<DateTime>> dataTuple) =>
      dataTuple.Item2;

    public static string NameId(this Tuple<bool, Guid, List<DataSample>, Range<DateTime>, string, Guid> dataTuple) =>
      dataTuple.Item5;
    
    public static Guid PointId(this Tuple<bool, Guid, List<DataSample>, Range<DateTime>, string, Guid> dataTuple) =>
      dataTuple.Item6;

    public static bool IsInvalidZRow(this SurfacePoint pointOnRow)
    {
      // A row point with zero Z or zero Y is treated as invalid.
      return pointOnRow.Z == 0.0 || pointOnRow.Y == 0.0;
    }

    public static double GetHighest(this ArctionPlotControl chart,
                                    double newValue,
                                    double existingValue)
    {
      // On a tie the existing value is returned, and the chart argument is not used.
      return newValue > existingValue ? newValue : existingValue;
    }

    public static Dictionary<int, double> LineFrequencyMap(this DataListLite spectrum, bool includeZero = false)
    {
      var result = new Dictionary<int, double>();
      // Keys are sample indices, so skipping zeros leaves gaps. Frequencies [0, 5, 7] give {1:5,
      // 2:7}, or {0:0, 1:5, 2:7} with includeZero.
      for (var i = 0; i < spectrum.Samples.Count; i++)
      {
        if (!includeZero)
        {
          if (spectrum.Samples[i].Frequency != 0)
            result[i] = spectrum.Samples[i].Frequency;
        }
        else
        {
          result[i] = spectrum.Samples[i].Frequency;
        }
      }

      return result;
    }

    public static bool Is3DPlot(this PlotTypes type)
    {
      // Only Cascade and Waterfall count as 3D plots.
      return type == PlotTypes.Cascade || type == PlotTypes.Waterfall;
    }
  }
}
