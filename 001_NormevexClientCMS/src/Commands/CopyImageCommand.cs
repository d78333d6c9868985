/*
 * Registers a handler for the application Copy command that renders the element passed as the
 * command argument into a bitmap and puts it on the clipboard. Start must run before the binding
 * exists. An argument that is not a FrameworkElement is ignored, and any exception is logged
 * rather than thrown.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.Commands
{
    public class CopyImageCommand : IClientService
    {
        public void Start()
        {
            UI.AddApplicationCommandBinding(ApplicationCommands.Copy, Copy);
        }

        private void Copy(Guid id, object arg)
        {
            try
            {
                var visualElement = arg as FrameworkElement;
                if (visualElement != null)
                {
                    var width = visualElement.ActualWidth;
                    var height = visualElement.ActualHeight;
                    var scaleFactor = 1.5625; // Adjust for 96 DPI
                    // The pixel size is the element's layout size times 1.5625, and the bitmap is
                    // 150 DPI, so the image keeps its on-screen size with more detail: a 100 by 64
                    // element gives a 156 by 100 pixel bitmap.
                    var renderTargetBitmap =
                        new RenderTargetBitmap((int)Math.Round(width * scaleFactor), (int)Math.Round(height * scaleFactor), 150 /* Adjust for 96 DPI */, 150 /* Adjust for 96 DPI */,
                            PixelFormats.Default);
                    var drawingVisual = new DrawingVisual();
                    using (var drawingContext = drawingVisual.RenderOpen())
                    {
                        var visualBrush = new VisualBrush(visualElement);
                        drawingContext.DrawRectangle(visualBrush, null,
                                                     new Rect(new Point(), new Size(width, height)));
                    }
                    renderTargetBitmap.Render(drawingVisual);
                    Clipboard.SetImage(renderTargetBitmap);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to copy to clipboard");
            }
        }
    }
}
