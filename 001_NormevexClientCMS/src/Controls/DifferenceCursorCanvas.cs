using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Normevex.CoreDisplay.Controls;

namespace Normevex.Client.CMS.Controls
{
    /// <summary>
    /// Canvas that handles the fundamental and secondary cursor elements.
    /// </summary>
    public class DifferenceCursorCanvas : CursorDragCanvas
    {
        /// <summary>
        /// 0 marks the fundamental cursor and 1 the secondary one; the default is 0.
        /// </summary>
        public static readonly DependencyProperty CursorNumberProperty =
            DependencyProperty.Register("CursorNumber", typeof(int), typeof(DifferenceCursorCanvas),
                new PropertyMetadata(0));

        public int CursorNumber
        {
            get => (int) GetValue(CursorNumberProperty);
            set => SetValue(CursorNumberProperty, value);
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            UpdateCursorTip(e);

            if (ElementBeingDragged == null)
                return;

            if (!isDragInProgress)
                return;

            if (Tracking == null)
                return;
            
            // Only the fundamental cursor drags its partners, and only while a drag is active and
            // a tracker is set.
            if (CursorNumber == 0)
                MovingFundamental();
        }

        
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            if (Tracking == null)
                return;
            var newPoint = e.GetPosition(this);

            // The sign flips with the anchoring side, and MouseUpFundamental flips it back. Either
            // way Position.X gains the raw mouse delta: 100 moved 15 right becomes 115.
            double horizontalOffset = 0;
            // only subtacting cursor lenght from the drop location. we want the stem of the cursor in the right place
            // and element is still dragging so we need to offset this
            if (modifyLeftOffset)
                horizontalOffset = newPoint.X - origCursorLocation.X;
            else
                horizontalOffset = -(newPoint.X - origCursorLocation.X);

            var mouseDown = CursorNumber == 0 ? (Action<double>)MouseUpFundamental : MouseUpSecondaryCursor;
            mouseDown.Invoke(horizontalOffset);
            e.Handled = true;
        }

        /// <summary>
        /// Keep the secondary cursor in sync with the fundamental cursor while it is being dragged
        /// </summary>
        private void MovingFundamental()
        {
            // Shifts every canvas returned for this name by the same offset and in the same
            // direction, so the pair moves together.
            var canvases = Tracking.GetCanvases(Name);
            foreach (var canvas in canvases)
            {
                if (modifyLeftOffset)
                    canvas.MoveChildrenLeft(newHorizontalOffset);
                else
                    canvas.MoveChildrenRight(newHorizontalOffset);
            }
        }

        private void MouseUpFundamental(double offset)
        {
            var newX = Position.X;
            var newY = Position.Y;
            if (modifyLeftOffset)
                newX += offset;
            else
                newX -= offset;
            Tracking.DifferenceTrackingMouseUp(new Point(newX, newY));
        }

        /// <summary>
        /// Get the new position of the secondary cursor given the fundamental cursor when it has been dragged
        /// </summary>
        private void MouseUpSecondaryCursor(double offset)
        {
            // Every canvas returned for this name must be a DifferenceCursorCanvas, or the cast
            // throws.
            var fundamental = Tracking
                .GetCanvases(Name)
                .Select(c => (DifferenceCursorCanvas) c)
                .FirstOrDefault(sc => sc.CursorNumber == 0);

            var secondary = Tracking
                .GetCanvases(Name)
                .Select(c => (DifferenceCursorCanvas) c)
                .FirstOrDefault(sc => sc.CursorNumber == 1);

            if (fundamental == null || secondary == null)
            {
                return;
            }

            // The current gap plus the drag delta, sent relative to the fundamental cursor.
            // Example: fundamental at 100, secondary at 140, offset 10 gives 50.
            var horizontalOffset = (secondary.Position.X - fundamental.Position.X) + (modifyLeftOffset ? offset : -offset);

            Tracking.DifferenceTrackingMouseUp(new Point(fundamental.Position.X, fundamental.Position.Y), horizontalOffset);
        }
    }
}
