/*
 * A drag canvas for sideband cursors. The canvas whose SidebandNumber is 0 acts as the fundamental
 * and the rest are sidebands. During a drag, moving the fundamental shifts every same-named canvas
 * by one offset, while moving a sideband shifts each canvas in proportion to its own sideband
 * number. On release, the drag distance becomes a signed offset. For the fundamental, that offset
 * goes to the tracking element's ChartMouseUp. For a sideband, it is turned into a new
 * fundamental-to-first-sideband spacing and sent through SidebandTrackingMouseUp.
 */
using System.Linq;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Controls
{
    using System;
    using System.Linq.Expressions;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Cursors;
    using Mindscape.WpfElements.Charting;

    public class SidebandCursorCanvas : CursorDragCanvas
    {
        /// <summary>
        /// Defaults to 0, so a canvas counts as the fundamental unless a number is set.
        /// </summary>
        public static readonly DependencyProperty SidebandNumberProperty = DependencyProperty.Register("SidebandNumber", typeof (int), typeof (SidebandCursorCanvas), new PropertyMetadata(0));

        public int SidebandNumber
        {
            get { return (int)GetValue(SidebandNumberProperty); }
            set { SetValue(SidebandNumberProperty, value); }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            this.UpdateCursorTip(e);

            // Nothing moves unless a child is actually being dragged and a tracking element is
            // attached.
            if (this.ElementBeingDragged == null || !this.isDragInProgress) return;
            if (this.Tracking.IsNull()) return;

            var action = this.SidebandNumber == 0 ? new Action(this.MovingFundamental) : this.MovingSideband;
            action();
        }
        
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            if (this.Tracking.IsNull()) return;

            // The offset will be negative, and we need to make positive to know how much to adjust the sideband offsets
            var pt = e.GetPosition(this);
            
            // Example: with origCursorLocation.X 100 and release at 130, a left-offset drag gives
            // 30 and a right-offset drag gives -30.
            double offset = 0;
            if (this.modifyLeftOffset)
            {
                offset = pt.X - this.origCursorLocation.X;
            }
            else
            {
                offset = (-(pt.X - this.origCursorLocation.X));
            }

            var fundamental = this.Tracking.GetCanvases(this.Name).Select(c => (SidebandCursorCanvas)c).FirstOrDefault(ca => ca.SidebandNumber == 0);
            // The sign is flipped when a positive-numbered sideband sits left of the fundamental,
            // or a negative-numbered one sits right of it. The fundamental itself never matches
            // either branch.
            if(fundamental != null &&
                ((this.SidebandNumber > 0 && fundamental.Position.X > this.Position.X) || (this.SidebandNumber < 0 && fundamental.Position.X < this.Position.X)))
            {
                offset *= -1;
            }

            var action = this.SidebandNumber == 0 ? new Action<double>(this.MouseUpFundamental) : this.MouseUpSideband;

            action(offset);

            e.Handled = true;
        }

        // Used to move the fundamental only
        private void MovingFundamental()
        {
            // Every canvas sharing this name, including this one, gets the same offset.
            foreach(var canvas in this.Tracking.GetCanvases(this.Name))
            {
                if (this.modifyLeftOffset)
                {
                    canvas.MoveChildrenLeft(this.newHorizontalOffset);
                }
                else
                {
                    canvas.MoveChildrenRight(this.newHorizontalOffset);
                }
            }
        }

        // Used to move sidebands only
        private void MovingSideband()
        {
            // Each canvas numbered n moves by offset * n / SidebandNumber. Example: dragging
            // sideband 2 by 10 moves sideband 1 by 5, sideband 2 by 10, sideband -1 by -5 and the
            // fundamental by 0. SidebandNumber is never 0 here because only sidebands reach this
            // method.
            var canvasesToUpdate = this.Tracking.GetCanvases(this.Name).Select(c => (SidebandCursorCanvas)c).OrderBy(s => s.SidebandNumber).ToList();

            foreach(var canvas in canvasesToUpdate)
            {
                if (this.modifyLeftOffset)
                {
                    canvas.MoveChildrenLeft((this.newHorizontalOffset * canvas.SidebandNumber) / this.SidebandNumber);
                }
                else
                {
                    canvas.MoveChildrenRight((this.newHorizontalOffset * canvas.SidebandNumber) / this.SidebandNumber);
                }
            }
        }

        // Used to process the mouse up for the fundamental only
        private void MouseUpFundamental(double offset)
        {
            // The offset is applied in the same direction that the drag used.
            var x = this.Position.X;
            var y = this.Position.Y;

            if(this.modifyLeftOffset)
            {
                x += offset;
            }
            else
            {
                x -= offset;
            }           

            this.Tracking.ChartMouseUp(new Point(x, y));
        }

        // Used to process the mouse up for a sideband only
        private void MouseUpSideband(double offset) 
        {
            // Both the fundamental (0) and sideband 1 are needed. If either is absent, nothing is
            // reported.
            var fundamental = this.Tracking.GetCanvases(this.Name)
                .Select(c => (SidebandCursorCanvas)c)
                .FirstOrDefault(sc => sc.SidebandNumber == 0);

            var sideband = this.Tracking.GetCanvases(this.Name)
                .Select(c => (SidebandCursorCanvas)c)
                .FirstOrDefault(sc => sc.SidebandNumber == 1);

            if(fundamental == null || sideband == null)
            {
                return;
            }

            // Reduces the dragged sideband's offset to one spacing unit. Example: dragging
            // sideband 3 by 30 changes the fundamental-to-sideband-1 spacing by 10.
            offset /= this.SidebandNumber;

            double newDifference = 0.0;
            // Uses the absolute distance plus the offset. Example: fundamental at 200 and sideband
            // 1 at 240 with offset 10 gives 50.
            if(fundamental.Position.X < sideband.Position.X)
            {
                newDifference = (sideband.Position.X - fundamental.Position.X) + offset;
            }
            else
            {
                newDifference = (fundamental.Position.X - sideband.Position.X) + offset;
            }

            // The fundamental's position is passed unchanged, so only the spacing changes.
            this.Tracking.SidebandTrackingMouseUp(new Point(fundamental.Position.X, fundamental.Position.Y), newDifference);
        }
    }
}
