/*
 * A drag canvas for difference cursors. While a drag is under way it shifts its children left or
 * right by the current horizontal offset. On mouse release it reports the pointer position,
 * corrected by that offset, to the tracking element and marks the event handled. The tip text is
 * refreshed with the raw position on each move.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Controls.Cursors;

namespace Normevex.CoreDisplay.Controls
{
    public class DifferenceCursorCanvas : CursorDragCanvas
    {
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            CursorTip = String.Format("{0};{1}", Position.X, Position.Y);
            base.OnPreviewMouseMove(e);
            // Runs after the base handler, so the tip reflects whatever the base did with the
            // move.
            UpdateCursorTip(e);
            if (ElementBeingDragged != null && isDragInProgress)
            {
                if (modifyLeftOffset)
                    MoveChildrenLeft(newHorizontalOffset);
                else
                    MoveChildrenRight(newHorizontalOffset);
            }
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);

            double screenX, screenY;
            screenX = Position.X;
            screenY = Position.Y;

            // The pointer X is corrected in the direction of the drag. For example, a Position.X
            // of 200 with an offset of 30 gives 230 for a left-offset drag and 170 otherwise.
            if (modifyLeftOffset)
                screenX = screenX + newHorizontalOffset;
            else
                screenX = screenX - newHorizontalOffset;

            Tracking.ChartMouseUp(
                new Point(
                    screenX,
                    screenY));

            // Marking the event handled keeps the release from reaching elements underneath.
            e.Handled = true;
        }
    }
}
