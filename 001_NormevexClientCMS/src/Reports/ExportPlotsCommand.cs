/*
 * Exports a store's active, visible plots into an OpenXML report, one plot per step.
 * CalculateSteps gathers and prepares the plots, applies the global auto-scale preference, sorts
 * them with Paginator and sets Count. InitializeWriter opens the writer on OutputFile, and each
 * RunStep call removes the head of the sorted list and writes it. Table plots become data-table
 * rows of formatted values; waterfall, cascade and other plots become images sized by the
 * plots-per-page preference. Each step clears the plot's data through UI.Update and returns a
 * success flag with the plot title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Domain;
using Setpoint.Core;
using System.IO;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.ViewModels;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.Commands;
using Normevex.CoreDisplay.Reports;

namespace Normevex.Client.CMS.Reports
{
    public class ExportPlotsCommand : FileCommandBase
    {
        protected IStore Store;
        /// <summary>
        /// Created by InitializeWriter and shared by every RunStep, so InitializeWriter has to run
        /// before the first step.
        /// </summary>
        private OpenXmlReportTemplateWriter writer;
        /// <summary>
        /// Filled and sorted by CalculateSteps and consumed from the front by RunStep, one plot per
        /// call.
        /// </summary>
        private List<Plot> plots = new List<Plot>();

        public ExportPlotsCommand(IStore store, ResourceService resourceService, TimeViewModel timeViewModel, double printFontSize = 12)
            : base(() => true, resourceService, timeViewModel, printFontSize)
        {
            Command = CmsCommands.ExportPlots;
            Store = store;
            NameId = "ExportReport";
        }

        /// <summary>
        /// Count is set to the number of sorted plots, so the steps run once per plot that survives
        /// the GetPlots filter.
        /// </summary>
        protected override void CalculateSteps()
        {
            var plotRecordViews = GetPlots();

            var isAutoScaled = GeneralPreference.GetGlobalPreference().IsAutoScaled;
            var rootLocation = All.AllStores[Stores.AssetClassificationAttribute].All(new Location()).First();

            // Prepare runs on every view before the plots are taken and sorted, and the global
            // IsAutoScaled value overrides each plot's own AutoScale.
            plotRecordViews.Each(v => { v.Prepare(); v.Plot.AutoScale = isAutoScaled; });

            var plotObjects = plotRecordViews.Select(prv => prv.Plot);

            plots = Paginator.Sort(plotObjects).ToList();

            Log.AtInfo($"Acceptable plots for export: {plots.Count} Root location IsAutoScaled: {isAutoScaled}");

            Count = plots.Count;
        }

        protected virtual List<PlotRecordView> GetPlots()
        {
            // Only plots whose type is not hidden and which are active are kept.
            return Store.All(new PlotRecordView()).Where(prv => !prv.Plot.IsPlotTypeHidden && prv.Plot.Active).ToList();
        }

        protected override IDisposable InitializeWriter()
        {
            writer = new OpenXmlReportTemplateWriter(OutputFile, false);
            return writer;
        }

        protected override Tuple<bool, string> RunStep()
        {
            var index = 2;
            var isOnePlotPerPage = false;
            var width = 600f;
            var height = MinimumDimension;
            var success = true;

            // Takes and removes the head of the list, so each call advances by one plot; an empty
            // list throws here, so calls must not exceed Count.
            var plot = plots[0];
            plots.RemoveAt(0);

            // A stored preference Index of 0 yields 1, which selects the one-plot-per-page layout
            // of 920 by 598; any other result, including 0 when the preference is missing, keeps
            // 600 by MinimumDimension.
            index = GetPlotPerPageIndexPreferences();
            if (index == 1)
            {
                isOnePlotPerPage = true;
                width = 920f;
                height = 598f;
            }

            // ExportPlot catches its own exceptions, so a failed plot only marks this step
            // unsuccessful and the export goes on.
            if (!ExportPlot(plot, writer, isOnePlotPerPage, width, height))
                success = false;

            // The data is cleared through UI.Update after the plot has been written.
            UI.Update(() => plot.ClearData());

            return Tuple.Create(success, plot.Title);
        }

        /// <summary>
        /// Looks up the trace with exactly this NameId and returns "value unit subunit status";
        /// with no such trace the cell is empty.
        /// </summary>
        private string Format(Container container, string name, int decimalPlaces = 2)
        {
            string f = "";

            var trace = container.Traces.FirstOrDefault(t => t.NameId == name);

            if (trace != null)
            {
                var value = ResourceService.GetValue(trace.ChildId, decimalPlaces);
                // A valid status shows no text; NoData blanks the value, unit and subunit but
                // keeps the status text.
                var result = value.Item3 == Strings.Valid ? "" : value.Item3;
                var v = result == Strings.NoData ? string.Empty : value.Item2;
                var u = result == Strings.NoData ? string.Empty : trace.Unit.DisplayName.Trim();
                var r = result == Strings.NoData ? string.Empty : trace.SubUnitName.IsNotNullOrEmpty() ? trace.SubUnitName.Trim() : string.Empty;
                // For example value 12.3, unit "mm", no subunit and a valid status give "12.3 mm"
                // followed by two spaces.
                f = $"{v} {u} {r} {result}";

            }

            return f;
        }

        /// <summary>
        /// Needs both the magnitude trace, such as "1", and its phase trace "1Phase"; if either is
        /// missing the cell is empty.
        /// </summary>
        private string FormatVector(Container container, string name, string n, IList<TimeSeriesData> plotData)
        {
            string f = "";
            var m = container.Traces.FirstOrDefault(t => t.NameId == name);
            var p = container.Traces.FirstOrDefault(t => t.NameId == name + "Phase");

            if (m != null && p != null)
            {
                var magnitude = ResourceService.GetValue(m.ChildId, 2);
                var phase = ResourceService.GetValue(p.ChildId, 0);

                // With compensated data, every converter of the magnitude trace is applied to both
                // traces, and the first pending sample of each replaces the stored values; First
                // throws if a trace has no samples, which ExportPlot catches as a failed plot.
                if (plotData != null)
                {
                    foreach (var c in m.Converters)
                    {
                        c.Convert(plotData, m, container, container.Parent);
                        c.Convert(plotData, p, container, container.Parent);
                    }

                    var magsample = m.NextSamples.First();
                    var phasesample = p.NextSamples.First();

                    magnitude = this.ResourceService.CreateValue(magsample, 2);
                    phase = this.ResourceService.CreateValue(phasesample, 0);
                }

                var result = magnitude.Item3 == Strings.Valid ? "" : magnitude.Item3;
                var resultp = phase.Item3 == Strings.Valid ? "" : phase.Item3;
                var v = result == Strings.NoData ? string.Empty : magnitude.Item2;
                var u = result == Strings.NoData ? string.Empty : m.Unit.DisplayName.Trim();
                var r = result == Strings.NoData ? string.Empty : m.SubUnitName.IsNotNullOrEmpty() ? m.SubUnitName.Trim() : string.Empty;
                var phaseUnit = resultp == Strings.NoData ? string.Empty : p.Unit.DisplayName.Trim();
                var phaseValue = resultp == Strings.NoData ? string.Empty : phase.Item2;

                // Without an N order the shorter format uses the NoData-blanked values; with one,
                // the N format uses the raw magnitude and phase values and adds n.
                if (string.IsNullOrEmpty(n))
                    f = string.Format(Strings.VectorReportFormat, v, u, r, result, phaseValue, phaseUnit, resultp);
                else
                    f = string.Format(Strings.NVectorReportFormat, magnitude.Item2, u, r, result, phase.Item2, phaseUnit, resultp, n);
            }
            return f;
        }

        private bool ExportPlot(Plot plot, OpenXmlReportTemplateWriter writer, bool isOnePlotPerPage, float width, float height)
        {
            var success = true;
            try
            {
                // Table plots only report failure through an exception; image plots return the
                // success flag from GetImage.
                switch (plot.Type)
                {
                    case PlotTypes.Table:
                        DoDataTablePlot(plot, writer, isOnePlotPerPage, width, height);
                        break;
                    case PlotTypes.Waterfall:
                    case PlotTypes.Cascade:
                        success = DoWaterFallCascadePlots(plot, writer, isOnePlotPerPage);
                        break;
                    default:
                        success = DoAllPlots(plot, writer, isOnePlotPerPage, width, height);
                        break;
                }
            }
            catch(Exception ex)
            {
                ex.Log("failed to write resource to report", ex.Message);
                success = false;
            }
            return success;
        }

        private int GetPlotPerPageIndexPreferences()
        {
            var store = All.AllStores[Stores.Preferences];
            // The plots-per-page setting is looked up by the name "PlotsPerPage" in the
            // preferences store.
            var controlPreference = store.All(new ControlPreference()).FirstOrDefault(x => x.Name == "PlotsPerPage");

            if (controlPreference != null)
                return controlPreference.Index + 1;

            // Returns 0 here, which RunStep treats like any value other than 1.
            Log.AtError($"PlotsPerPage control preference not found!");
            return 0;
        }

        private void DoDataTablePlot(Plot plot, OpenXmlReportTemplateWriter writer, bool isOnePlotPerPage, float width, float height)
        {
            // Eight comma-separated column names, matching the eight cells added per row below.
            var header = string.Format("{0},{1},{2},{3},{4},{5},{6},{7}",
                                    Strings.NameHeader, Strings.DateTime, Strings.SpeedHeader, Strings.GapHeader, Strings.PrimaryHeader, Strings.Header1X, Strings.Header2X, Strings.NXHeader);
            var dataTable = writer.WriteTable(header);

            // Compensated plots fetch their data once for all rows; otherwise FormatVector falls
            // back to the stored values.
            var data = plot.IsCompensated ? this.ResourceService.GetData(plot) : null;

            foreach (var c in plot.ContainerPlotComponents.OrderBy(c => c.NameId))
            {
                var desc = string.Empty;
                var time = DateTime.MinValue;

                // The time and description come from the first trace whose NameId contains
                // "Primary", while the Primary cell below needs a trace named exactly "Primary".
                var primary = c.Traces.FirstOrDefault(trace => trace.NameId.Contains("Primary"));
                if (primary != null)
                {
                    try
                    {
                        time = this.ResourceService.GetSingleValue(primary.ChildId).TimeValue;

                        if (primary.Description.IsNotNullOrEmpty())
                        {
                            desc = $"({primary.Description})";
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("failed to get value of " + primary.TraceTitle);
                    }
                }

                var ncomponent = string.Empty;
                try
                {
                    // The N order is shown with one decimal, so 3 becomes "3.0"; any failure
                    // leaves it empty, which makes FormatVector use the shorter vector format.
                    ncomponent = string.Format("{0:F1}", c["Traces[NameId->N].N"]);
                }
                catch (Exception) { }

                var row = dataTable.AddRow();

                var t = "";

                // DateTime.MinValue marks a time that was never read, which becomes an empty cell
                // instead of a date.
                if (time != DateTime.MinValue)
                {
                    t = time.ToString(System.Globalization.CultureInfo.CurrentCulture);
                }

                dataTable.AddCell(row, 1500, c.Title);
                dataTable.AddCell(row, 1500, t);

                // The numbers are cell widths in the writer's units; speed uses one decimal place
                // and gap the default two.
                dataTable.AddCell(row, 800, Format(c, "Speed", 1));
                dataTable.AddCell(row, 800, Format(c, "Gap"));
                dataTable.AddCell(row, 1500, Format(c, "Primary") + desc);

                dataTable.AddCell(row, 1000, FormatVector(c, "1", string.Empty, data));
                dataTable.AddCell(row, 1000, FormatVector(c, "2", string.Empty, data));
                dataTable.AddCell(row, 1000, FormatVector(c, "N", ncomponent, data));

                dataTable.AppendRow(row);
            }
        }

        /// <summary>
        /// Uses its own sizes and ignores the width and height RunStep picked.
        /// </summary>
        private bool DoWaterFallCascadePlots(Plot plot, OpenXmlReportTemplateWriter writer, bool isOnePlotPerPage)
        {
            float plotWidth = 0;
            float plotHeight = 0;
            float widthMultplier = 0;
            float heightMultplier = 0;

            if (isOnePlotPerPage)
            {
                plotWidth = 945;
                plotHeight = 698;
                widthMultplier = 1.6f;
                heightMultplier = 1.6f;
            }
            else
            {
                plotWidth = 600;
                plotHeight = MinimumDimension;
                widthMultplier = 2.08f;
                heightMultplier = 1.6f;
            }

            // One per page renders at 945 x 1.6 = 1512 by 698 x 1.6 = 1116.8; otherwise 600 x 2.08
            // = 1248 by MinimumDimension x 1.6.
            var waterfallImage = GetImage(plot, plotWidth * widthMultplier, plotHeight * heightMultplier);
            // The image is placed at 96 percent of the plot size and rounded, so 945 by 698 gives
            // 907 by 670.
            var imageWidth = Convert.ToInt64(plotWidth * 0.96);
            var imageHeight = Convert.ToInt64(plotHeight * 0.96);

            writer.Write(string.Empty, waterfallImage.Item2, isOnePlotPerPage, imageWidth, imageHeight);

            // The first item of GetImage's result is the success flag; the second is the image
            // written above.
            return waterfallImage.Item1;
        }

        private bool DoAllPlots(Plot plot, OpenXmlReportTemplateWriter writer, bool isOnePlotPerPage, float width, float height)
        {
            // Renders at 1.5 times the size and places it at 96 percent, so 920 by 598 renders at
            // 1380 by 897 and is placed at 883 by 574.
            var image = GetImage(plot, width * 1.5f, height * 1.5f);
            var imageWidth = Convert.ToInt64(width * 0.96);
            var imageHeight = Convert.ToInt64(height * 0.96);

            writer.Write(string.Empty, image.Item2, isOnePlotPerPage, imageWidth, imageHeight);
            return image.Item1;
        }
    }
}
