/*
 * Extends the cursor drag canvas so linked harmonic cursors move together. During a drag, each
 * canvas Tracking returns for this Name shifts its children by FirstOrderHorizOffset times its
 * Order. On mouse up, the order-1 canvas position, adjusted by that offset, goes to
 * Tracking.ChartMouseUp.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using WPFLocalizeExtension.Engine;

namespace Normevex.Client.CMS.Controls
{
    /// <summary>
    /// This defines a harmonic cursor track.  Where one trace movies, so do the other traces.
    /// </summary>
    public class HarmonicCursorCanvas : CursorDragCanvas
    {
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            UpdateCursorTip(e);

            // Only an active drag moves the other canvases; the tip update above runs on every
            // move.
            if (ElementBeingDragged != null && isDragInProgress)
            {
                if (Tracking == null)
                {
                    return;
                }

                //Move left offset in comparison to order of the cursor
                foreach(var canvas in Tracking.GetCanvases(Name))
                {
                    if (modifyLeftOffset)
                    {
                        // The shift grows with harmonic order: an offset of 10 moves an order-3
                        // canvas's children 30 units.
                        canvas.MoveChildrenLeft(FirstOrderHorizOffset * canvas.Order);
                    }
                    else
                    {
                        canvas.MoveChildrenRight(FirstOrderHorizOffset * canvas.Order);
                    }
                }
            }
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            if (Tracking == null)
            {
                return;
            }

            // Without Tracking or an order-1 canvas, the event is left unhandled.
            var firstOrderCanvas = Tracking.GetCanvases(Name).FirstOrDefault(x => x.Order == 1);
            if (firstOrderCanvas == null)
            {
                return;
            }
            var position = firstOrderCanvas.Position;
            var x = position.X;
            var y = position.Y;

            // With modifyLeftOffset set, an X of 100 and an offset of 10 is reported as 110;
            // otherwise it is reported as 90.
            if (modifyLeftOffset)
            {
                //move to the right
                x += FirstOrderHorizOffset;
            }
            else
            {
                //move to the left
                x -= FirstOrderHorizOffset;
            }
            Tracking.ChartMouseUp(new Point(x, y));

            e.Handled = true;
        }
    }
}
