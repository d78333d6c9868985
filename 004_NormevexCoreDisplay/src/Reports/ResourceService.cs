/*
 * Supplies report content: single values looked up by asset or by uri (formatted data, status
 * text, time range bounds, names, units) and PNG images of plots drawn off-screen. For images,
 * GetImage lazily builds one shared Viewbox that carries the main control's merged resource
 * dictionaries. It then either hosts the plot in that Viewbox or lets the caller set the context,
 * loads and merges the plot's data from the data store, pushes the data and cursor through UI
 * update and render calls, and captures the result with GetScreenShot. The viewContainer field is
 * created once and reused by later calls. Failures are logged and reported as a false flag, with
 * translated "NoData" text or the error image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.Reports
{
    public class ResourceService
    {
        /// <summary>
        /// Built by Initialize on the first GetImage call and kept for every later one;
        /// GetScreenShot captures it when no element is passed.
        /// </summary>
        private Viewbox viewContainer;
        private readonly PlotFactory plotFactory;
        private readonly IDataStore dataStore;
        private readonly IStore editStore;
        private readonly IStore templateStore;
        private readonly IStore preferencesStore;
        private readonly IProvider provider;
        private readonly ITimeService time;

        public ResourceService(PlotFactory plotFactory, IDataStore dataStore, IStore editStore, IStore templateStore,
            IStore preferencesStore, IProvider provider, ITimeService time)
        {
            this.preferencesStore = preferencesStore;
            this.plotFactory = plotFactory;
            this.dataStore = dataStore;
            this.provider = provider;
            this.editStore = editStore;
            this.templateStore = templateStore;
            this.time = time;
        }

        /// <summary>
        /// Reads reportError.png from the Reports folder next to the executing assembly; if that
        /// read throws, it logs and returns an empty MemoryStream, so callers get a stream rather
        /// than an exception.
        /// </summary>
        public Stream GetErrorImage()
        {
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                var path = Path.Combine(dir, @"Reports\reportError.png");
                var imageBytes = File.ReadAllBytes(path);
                return new MemoryStream(imageBytes);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to create error image");
            }
            return new MemoryStream();
        }

        /// <summary>
        /// Returns (success, value, status text). The format is built from decimalPlaces, e.g. 2
        /// gives "F2", so 3.14159 becomes "3.14". Any exception, including GetSingleValue finding
        /// no point, yields false with translated "NoData" in both strings.
        /// </summary>
        public Tuple<bool, string, string> GetValue(Guid asset, int decimalPlaces = 2)
        {
            try
            {
                var tsd = GetSingleValue(asset);
                return Tuple.Create(true, tsd.DataValue.ToString("F" + decimalPlaces), GetHierarchyStatus(tsd.Status));
            }
            catch (Exception ex)
            {
                ex.Log("failed to get value");
            }
            return Tuple.Create(false, "NoData".Translate(), "NoData".Translate());
        }

        /// <summary>
        /// The value starts as translated "InvalidResource", so a uri that matches none of the
        /// attribute checks returns it with success still true. An empty uri returns false at once,
        /// and an unresolved asset (Guid.Empty) returns false with that same text.
        /// </summary>
        public Tuple<bool, string> GetValue(string uri, int decimalPlaces = 2)
        {
            string value = "InvalidResource".Translate();
            var success = true;
            if (string.IsNullOrEmpty(uri))
            {
                return Tuple.Create(false, value);
            }
            try
            {
                var asset = plotFactory.GetLocation(uri);
                if (asset != Guid.Empty)
                {
                    // Checks are substring tests taken in order, so a uri containing
                    // "attribute=Status" is treated as a status request whatever else it holds.
                    if (uri.Contains("attribute=Status"))
                    {
                        var tsd = GetSingleValue(asset);
                        value = GetHierarchyStatus(tsd.Status);
                    }
                    else
                    {
                        if (uri.Contains("attribute=Data"))
                        {
                            // The inner catch turns a failed data read into "NoData" instead of
                            // letting the outer catch leave "InvalidResource".
                            try
                            {
                                var tsd = GetSingleValue(asset);
                                value = tsd.DataValue.ToString("F" + decimalPlaces);
                            }
                            catch (Exception ex)
                            {
                                ex.Log($"Failed to get value for: {asset}");
                                success = false;
                                value = "NoData".Translate();
                            }
                        }
                        else if (uri.Contains("StartRange"))
                        {
                            // The range bounds come from the time service for CacheId.Empty and do
                            // not depend on the asset, though they are only reached when the asset
                            // resolved.
                            value = time.GetTime(CacheId.Empty).Item2.Start.ToString();
                        }
                        else if (uri.Contains("EndRange"))
                        {
                            value = time.GetTime(CacheId.Empty).Item2.End.ToString();
                        }
                        else if (uri.Contains("attribute=Name"))
                        {
                            value = provider.GetName(Guid<IAsset>.FromRaw(asset));
                        }
                        else if (uri.Contains("attribute=Unit"))
                        {
                            value = GetUnit(asset);
                        }
                    }
                }
                else
                {
                    success = false;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get single report value");
                success = false;
            }
            return Tuple.Create(success, value);
        }

        /// <summary>
        /// Takes the first preferred scale of the asset and looks up its UnitId among the template
        /// store's units. The result is an empty string when there is no preference, GetPreferred
        /// returns something that is not an IList&lt;ScaleType&gt;, or no unit matches.
        /// </summary>
        private string GetUnit(Guid asset)
        {
            string unitName = string.Empty;
            var preferredScaleType = provider.GetPreferred(Guid<IAsset>.FromRaw(asset), string.Empty, PreferenceType.Scale) as IList<ScaleType>;
            var preferredScale = preferredScaleType?.FirstOrDefault();
            if (preferredScale.IsNotNull())
            {
                var unit = templateStore.All(new Unit()).FirstOrDefault(u => u.Id == preferredScale.UnitId);
                if (unit != null)
                {
                    unitName = unit.Name.TranslateGeneratedString();
                }
            }
            return unitName;
        }

        /// <summary>
        /// Subscribes to the asset as both container and data asset, with a fresh Guid and limits
        /// of 1. It returns the first point of the first series of the first batch; First throws if
        /// any level is empty, which the GetValue callers catch.
        /// </summary>
        public NormevexValue GetSingleValue(Guid asset)
        {
            IEnumerable<IList<TimeSeriesData>> data =
                dataStore.GetData(Guid.NewGuid(),
                    new List<SubscriberPreferences>
                    {
                        new SubscriberPreferences(
                            asset, //! container asset id
                            string.Empty,
                            string.Empty,
                            asset, //! data asset is itself
                            DataReference.HasValue,
                            Guid.Empty,
                            0,
                            string.Empty)
                    }, 1, 1);
            return data.First().First().Points.First();
        }

        /// <summary>
        /// Priority runs Danger, then Alert, then BelowMinimumAmplitude, then a missing Valid bit.
        /// For example, a status with both Alert and Danger set gives "Danger", a status of 0 gives
        /// "Invalid", and Valid alone gives "Valid".
        /// </summary>
        private string GetHierarchyStatus(uint status)
        {
            if (status.HasFlag(DataStatus.MeasurementStatusDanger))
            {
                return "Danger".Translate();
            }
            if (status.HasFlag(DataStatus.MeasurementStatusAlert))
            {
                return "Alert".Translate();
            }
            if (status.HasFlag(DataStatus.BelowMinimumAmplitude))
            {
                return "BelowMinimumAmplitude".Translate();
            }
            if (!status.HasFlag(DataStatus.Valid))
            {
                return "Invalid".Translate();
            }
            return "Valid".Translate();
        }

        public Tuple<bool, Stream> GetImage(Plot plot, DateTime cursor, Action<Plot> setContext = null, FrameworkElement element = null)
        {
            try
            {
                // This global flag stays set for the whole capture, and the finally block clears
                // it even on the early return for a null plot or on an exception.
                CoreTaskExtensions.UIBlocksToCompletion = true;
                // Runs before the null check, so the shared container exists even when no plot is
                // found.
                Initialize();
                if (plot == null)
                {
                    Log.AtWarning("Plot not found for report: ");
                    return Tuple.Create(false, GetErrorImage());
                }
                if (setContext == null)
                {
                    // Without a callback, the plot is hosted in the shared Viewbox. With one, the
                    // caller sets up its own visual context and normally passes the element to
                    // capture.
                    SetupHeadless(plot);
                }
                else
                {
                    setContext(plot);
                }
                IList<TimeSeriesData> data = GetData(plot);
                plot.UpdateData(data);
                UI.Render();

                UI.Update(plot.UpdatingUI);
                UI.Render();
                UI.Update(() => UI.RaiseCommandHandlersSync(DisplayCommands.SetCursor, cursor));
                UI.Render();
                Log.AtDebug("Render");
                // The alternating Update and Render calls plus this pause give the plot time to
                // draw the data and cursor before the pixels are captured.
                Thread.Sleep(300);
                var test = Tuple.Create(true, GetScreenShot(element));
                Log.AtDebug("Resource Clearing Context");
                if (setContext != null)
                {
                    // Clears the caller's context only on the success path; an exception skips
                    // this call.
                    setContext(null);
                }
                return test;
            }
            catch (Exception ex)
            {
                ex.Log("Failed to create image");
            }
            finally
            {
                CoreTaskExtensions.UIBlocksToCompletion = false;
            }
            return Tuple.Create(false, GetErrorImage());
        }

        /// <summary>
        /// Wraps the plot in a 1000x1000 ContentControl using the "ReportPlot" template, found
        /// through the dictionaries that Initialize copied. The Measure, Arrange and UpdateLayout
        /// pass lays out the tree without a window, so ActualWidth and ActualHeight are set for
        /// GetScreenShot.
        /// </summary>
        private void SetupHeadless(Plot plot)
        {
            UI.Update(() =>
            {
                viewContainer.DataContext = plot;
                viewContainer.Child = new ContentControl
                {
                    Width = 1000,
                    Height = 1000,
                    Content = plot,
                    ContentTemplate = (DataTemplate)viewContainer.FindResource("ReportPlot")
                };
            });
            UI.Update(() =>
            {
                viewContainer.Measure(new Size(1000, 1000));
                viewContainer.Arrange(new Rect(0, 0, 1000, 1000));
                viewContainer.UpdateLayout();
            });
        }

        private void Initialize()
        {
            if (viewContainer == null)
            {
                UI.Update(() =>
                {
                    viewContainer = new Viewbox {MinWidth = 1000, MinHeight = 1000};
                    // Copying the main control's merged dictionaries lets FindResource resolve
                    // "ReportPlot" and the styles it uses.
                    foreach (ResourceDictionary rd in UI.MainControl.Resources.MergedDictionaries)
                    {
                        viewContainer.Resources.MergedDictionaries.Add(rd);
                    }
                });
            }
        }

        /// <summary>
        /// Gets all data, including spectrum data
        /// </summary>
        /// <param name="plot"></param>
        /// <returns></returns>
        private IList<TimeSeriesData> GetData(Plot plot)
        {
            // Merges the batches the store returns, requesting 1024 points with the display limit
            // of the first stored SpectrumPreference; First throws if none is stored. A series id
            // seen for the first time is added whole. A repeat keeps its existing entry and
            // receives only points later than that entry's last point. For example, with a last
            // point at 10:00, incoming points at 09:59, 10:00 and 10:01 contribute only 10:01.
            List<TimeSeriesData> result = new List<TimeSeriesData>();
            var preferences = Subscription.GetSubscriberPreferences(new List<Record>()
                .Append(plot.PlotComponents.OfType<Relationship>())
                .Append(plot.PlotComponents.OfType<Trace>()), provider);
            SpectrumPreference defaultPreference =
                preferencesStore.All(new SpectrumPreference()).First();
            //! Note: GetData returns IEnumerable<IList<TimeSeriesData>> where each element contains traces with different historian intervals
            foreach (IList<TimeSeriesData> tsdList in dataStore.GetData(plot.Id, preferences, 1024, defaultPreference.DisplayLimitId))
            {
                foreach (TimeSeriesData tsd in tsdList)
                {
                    TimeSeriesData exists =
                        result.FirstOrDefault(d => d.GetId() == tsd.GetId());
                    if (exists.IsNotNull())
                    {
                        // transfer points from new result into existing result, taking only new points
                        DateTime lastTime = DateTime.MinValue;
                        if (exists.Points.Count > 0)
                        {
                            lastTime = exists.Points.Last().TimeValue;
                        }
                        exists.Points.Append(tsd.Points.Where(p => p.TimeValue > lastTime));
                    }
                    else
                    {
                        result.Add(tsd);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Renders at 300 DPI with a scale of 3.125 (300/96), so a 1000x1000 element becomes a
        /// 3125x3125 pixel PNG. Drawing the element through a VisualBrush into a DrawingVisual at
        /// the origin keeps its offset inside a parent from shifting the image.
        /// </summary>
        public Stream GetScreenShot(FrameworkElement element)
        {
            MemoryStream stream = new MemoryStream();
            UI.Update(() =>
            {
                //generate png image
                if (element == null)
                {
                    element = viewContainer;
                }
                double width = element.ActualWidth;
                double height = element.ActualHeight;
                //! 860/280 figures from iChart: 341 - writing its own code becomes higher resolution if dpi is also changed
                var bmp = new RenderTargetBitmap((int)Math.Round(width * 3.125f), (int)Math.Round(height * 3.125f), 300f, 300f, PixelFormats.Default);
                var dv = new DrawingVisual();
                using (DrawingContext ctx = dv.RenderOpen())
                {
                    var vb = new VisualBrush(element);
                    ctx.DrawRectangle(vb, null, new Rect(new Point(), new Size(width, height)));
                }
                bmp.Render(dv);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(stream);
                // Rewound so the caller reads the PNG from its start.
                stream.Position = 0;
            });
            return stream;
        }
    }
}
