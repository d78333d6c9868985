/*
 * A drag canvas for single cursors that keeps every canvas sharing its name in step. During a
 * drag, each canvas is shifted by the same horizontal offset. On release, each canvas's shifted
 * position is reported to the tracking element through ChartMouseUp.
 */
namespace Normevex.CoreDisplay.Controls
{
    using System.Linq.Expressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Normevex.Core.Extensions;
    using Normevex.Core.Model;
    using Mindscape.WpfElements.Charting;
    using Cursors;

    public class SingleCursorCanvas : CursorDragCanvas
    {
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            this.UpdateCursorTip(e);

            if (this.ElementBeingDragged == null || !this.isDragInProgress) return;
            if (this.Tracking.IsNull()) return;

            // Includes this canvas itself, sorted by Order.
            var canvasesToDrag = this.Tracking.GetCanvases(this.Name);

            foreach(var canvas in canvasesToDrag)
            {
                var offset = this.newHorizontalOffset;
                if (this.modifyLeftOffset)
                {
                    canvas.MoveChildrenLeft(offset);
                }
                else
                {
                    canvas.MoveChildrenRight(offset);
                }
            }
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            if (this.Tracking == null) return;
            
            var offset = this.newHorizontalOffset;

            // Find all canvases of this type and move them together
            var canvasesToDrag = this.Tracking.GetCanvases(this.Name);

            foreach (var canvas in canvasesToDrag)
            {
                // Each canvas uses its own position, so ChartMouseUp runs once per canvas.
                // Example: canvases at 100 and 300 with a left offset of 20 report 120, then 320.
                double newX = canvas.Position.X;
                var y = canvas.Position.Y;

                if (this.modifyLeftOffset)
                {
                    newX += offset;
                }
                else
                {
                    newX -= offset;
                }
                
                this.Tracking.ChartMouseUp(new Point(newX, y));
            }
            e.Handled = true;
        }
    }
}
