/*
 * Turns live plot data into report content: formatted value and status tuples for single assets,
 * and PNG screenshots of plots rendered off-screen. In GetImage, Initialize lazily builds a shared
 * Viewbox that carries the main control's resources. SetupHeadless, or a caller's context setter,
 * then hosts the plot, GetData fetches and merges its series, and GetScreenShot captures the
 * element at 300 DPI. UI work is marshalled through Client.UI.Update. GetValue, CreateValue and
 * GetImage catch and log failures, returning false with NoData strings or an error image.
 */
using Normevex.Client.CMS.Commands;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Setpoint.Core;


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

namespace Normevex.Client.CMS.Reports;

using Client = Normevex.Core.Client;

public class ResourceService(IDataStore dataStore, IStore preferencesStore, IProvider provider)
{
    /// <summary>
    /// Null until the first GetImage call, then reused by every later call.
    /// </summary>
    private Viewbox viewContainer;

    /// <summary>
    /// Loads the fallback PNG from a Reports folder next to the executing assembly. On failure it
    /// logs and returns an empty stream, so the caller still gets a stream.
    /// </summary>
    private static Stream GetErrorImage()
    {
        try
        {
            var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            var filePath = Path.Combine(assemblyPath, "Reports\\reportError.png");
            var bytes = File.ReadAllBytes(filePath);
            return new MemoryStream(bytes);
        }
        catch (Exception e)
        {
            e.Log("Failed to create error image");
        }

        return new MemoryStream();
    }

    /// <summary>
    /// Formats the asset's latest sample in fixed-point, so 3.14159 with decimalPlaces 2 gives
    /// "3.14". Any exception, including an empty result in GetSingleValue, yields (false, NoData,
    /// NoData).
    /// </summary>
    public Tuple<bool, string, string> GetValue(Guid asset, int decimalPlaces = 2)
    {
        try
        {
            var value = GetSingleValue(asset);
            return Tuple.Create(
                true,
                value.DataValue.ToString($"F{decimalPlaces.ToString()}"),
                GetHierarchyStatus(value.Status));
        }
        catch (Exception e)
        {
            e.Log("failed to get value");
        }

        return Tuple.Create(false, Strings.NoData, Strings.NoData);
    }

    /// <summary>
    /// Applies the same formatting as GetValue, but to a sample the caller already has.
    /// </summary>
    public Tuple<bool, string, string> CreateValue(DataSample dataSample, int decimalPlaces = 2)
    {
        try
        {
            return Tuple.Create(
                true,
                dataSample.Double.ToString($"F{decimalPlaces.ToString()}"),
                GetHierarchyStatus(dataSample.Status));
        }
        catch (Exception e)
        {
            e.Log("failed to create value");
        }

        return Tuple.Create(false, Strings.NoData, Strings.NoData);
    }

    /// <summary>
    /// Requests one point under a fresh subscription id. First() throws when the store returns
    /// nothing, and GetValue catches that.
    /// </summary>
    public NormevexValue GetSingleValue(Guid asset)
    {
        var data = dataStore.GetData(
            Guid.NewGuid(),
            new List<SubscriberPreferences>
            {
                new SubscriberPreferences(asset, "", "", asset, DataReference.HasValue, Guid.Empty, 0, string.Empty)
            },
            1, 1);
        return data.First().First().Points.First();
    }

    /// <summary>
    /// Flags are tested in priority order: Danger, then Alert, then below-minimum amplitude, and
    /// Valid only when none of those is set. For example, a status with both Alert and Valid
    /// reports Alert.
    /// </summary>
    private static string GetHierarchyStatus(uint status)
    {
        string resultingStatus;
        if (status.HasFlag(DataStatus.MeasurementStatusDanger))
        {
            resultingStatus = Strings.Danger;
        }
        else if (status.HasFlag(DataStatus.MeasurementStatusAlert))
        {
            resultingStatus = Strings.Alert;
        }
        else if (status.HasFlag(DataStatus.BelowMinimumAmplitude))
        {
            resultingStatus = Strings.BelowMinimumAmplitude;
        }
        else if (!status.HasFlag(DataStatus.Valid))
        {
            resultingStatus = Strings.Invalid;
        }
        else
        {
            resultingStatus = Strings.Valid;
        }

        return resultingStatus;
    }

    public Tuple<bool, Stream> GetImage(
        Plot plot,
        DateTime cursor,
        Action<Plot>? setContext = null,
        FrameworkElement? element = null)
    {
        try
        {
            // This is reset in finally, so an exception cannot leave it set for later callers.
            CoreTaskExtensions.UIBlocksToCompletion = true;
            Initialize();
            if (plot == null)
            {
                Log.AtWarning("Plot not found for report: ");
                return Tuple.Create(false, GetErrorImage());
            }

            // Without a caller-supplied setter, the plot is hosted in the shared off-screen
            // Viewbox.
            if (setContext == null)
                SetupHeadless(plot);
            else
                setContext(plot);

            var data = GetData(plot);

            plot.UpdateData(data, true);

            // Render passes separate the steps so that layout, the plot's UI update and the cursor
            // move each take effect in turn. The cursor is set last, so the capture shows it at
            // the requested time.
            Client.UI.Render();
            Client.UI.Update(new Action(plot.UpdatingUI));
            Client.UI.Render();
            Client.UI.Update(() => { Client.UI.RaiseCommandHandlersSync(CmsCommands.SetCursor, cursor); });
            Client.UI.Render();

            Log.AtDebug("Render");
            // Waits a further 300 ms after the explicit render passes before capturing.
            Thread.Sleep(300);
            var screenShot = Tuple.Create(true, GetScreenShot(element));
            Log.AtDebug("Resource Clearing Context");
            // The setter is called with null only on the success path, so the caller can clear its
            // context.
            if (setContext != null)
                setContext(null);
            return screenShot;
        }
        catch (Exception e)
        {
            e.Log("Failed to create image");
        }
        finally
        {
            CoreTaskExtensions.UIBlocksToCompletion = false;
        }

        return Tuple.Create(false, GetErrorImage());
    }

    /// <summary>
    /// The first dispatch hosts the plot in a 1000x1000 ContentControl that uses the ReportPlot
    /// template. The second dispatch forces measure, arrange and layout, so that ActualWidth and
    /// ActualHeight are set before the capture.
    /// </summary>
    private void SetupHeadless(Plot plot)
    {
        Client.UI.Update(() =>
        {
            viewContainer.DataContext = plot;
            var contentControl = new ContentControl
            {
                Width = 1000,
                Height = 1000,
                Content = plot,
                ContentTemplate = (DataTemplate)viewContainer.FindResource("ReportPlot")
            };
            viewContainer.Child = contentControl;
        });

        Client.UI.Update(() =>
        {
            viewContainer.Measure(new Size(1000, 1000));
            viewContainer.Arrange(new Rect(0, 0, 1000, 1000));
            viewContainer.UpdateLayout();
        });
    }

    /// <summary>
    /// The main control's merged dictionaries are copied so that the detached Viewbox can resolve
    /// the ReportPlot template and its styles.
    /// </summary>
    private void Initialize()
    {
        if (viewContainer == null)
        {
            Client.UI.Update(() =>
            {
                viewContainer = new Viewbox { MinWidth = 1000, MinHeight = 1000 };
                foreach (var dictionary in Client.UI.MainControl.Resources.MergedDictionaries)
                {
                    viewContainer.Resources.MergedDictionaries.Add(dictionary);
                }
            });
        }
    }

    /// <summary>
    /// Subscribes to the plot's Relationship and Trace components and asks for up to 1024 points.
    /// Series that share an id are merged, keeping only points later than the existing last time.
    /// For example, if a series ends at 10:00, an incoming 10:05 is kept while 09:55 and 10:00 are
    /// dropped.
    /// </summary>
    public IList<TimeSeriesData> GetData(Plot plot)
    {
        var ret = new List<TimeSeriesData>();
        var subscriber = Subscription.GetSubscriberPreferences(
            CoreExtensions.Append<Record>(
                CoreExtensions.Append<Record>(
                    new List<Record>(),
                    plot.PlotComponents.OfType<Relationship>()),
                plot.PlotComponents.OfType<Trace>()),
            provider: provider);
        // First() throws if no spectrum preference is stored.
        var spectrum = preferencesStore.All(new SpectrumPreference()).First();
        var incoming = dataStore.GetData(plot.Id, subscriber, 1024, spectrum.DisplayLimitId);
        foreach (var tsd in incoming.SelectMany(t => t))
        {
            var exists = ret.FirstOrDefault(d => d.GetId() == tsd.GetId());
            if (exists != null)
            {
                var lastTime = DateTime.MinValue;
                if (exists.Points.Count > 0)
                {
                    lastTime = exists.Points[exists.Points.Count - 1].TimeValue;
                }

                CoreExtensions.Append(exists.Points, tsd.Points.Where(p => p.TimeValue > lastTime));
            }
            else
            {
                ret.Add(tsd);
            }
        }

        return ret;
    }

    public Stream GetScreenShot(FrameworkElement element)
    {
        // The stream is filled inside the dispatch and returned after it.
        var stream = new MemoryStream();
        Client.UI.Update(() =>
        {
            if (element == null)
                element = viewContainer;
            var width = element.ActualWidth;
            var height = element.ActualHeight;
            var pixelFormat = PixelFormats.Default;
            // The factor 3.125 is 300/96 and converts device-independent units to 300-DPI pixels,
            // so a 1000-wide element becomes 3125 pixels.
            var renderTargetBitmap = new RenderTargetBitmap(
                (int)Math.Round(width * 3.125),
                (int)Math.Round(height * 3.125),
                300,
                300,
                pixelFormat);
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                // Drawing through a VisualBrush at the origin captures the element without its
                // offset inside its parent.
                var visualBrush = new VisualBrush(element);
                drawingContext.DrawRectangle(visualBrush, null, new Rect(new Point(), new Size(width, height)));
            }
            renderTargetBitmap.Render(drawingVisual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            encoder.Save(stream);
            // Rewinds the stream so that readers start at the PNG header.
            stream.Position = 0;
        });

        return stream;
    }
}
