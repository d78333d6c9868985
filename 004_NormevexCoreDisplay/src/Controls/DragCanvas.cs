using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Normevex.CoreDisplay.Controls
{
    /// <summary>
    /// A canvas whose children can be dragged sideways with the left mouse button. The child's
    /// Left offset is moved, or its Right offset when only Right is set.
    /// </summary>
    public class DragCanvas : Canvas
    {
        #region Fields

        /// <summary>Horizontal offset of the dragged child when the drag started.</summary>
        private double origHorizontalOffset;

        /// <summary>Horizontal offset the dragged child has been moved to.</summary>
        protected double newHorizontalOffset;

        /// <summary>True from the press on a child until the button is released.</summary>
        protected bool isDragInProgress;

        /// <summary>True when the child is placed by its Left offset, false when by its Right offset.</summary>
        protected bool modifyLeftOffset;

        /// <summary>Mouse position within the canvas when the drag started.</summary>
        protected Point origCursorLocation;

        #endregion Fields

        #region Properties

        /// <summary>
        /// The child being dragged, or null.
        /// </summary>
        protected UIElement ElementBeingDragged { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Returns the child of this canvas that holds the given element, or null when the element
        /// is not within this canvas.
        /// </summary>
        public virtual UIElement FindCanvasChild(DependencyObject depObj)
        {
            while (depObj != null)
            {
                var element = depObj as UIElement;
                if (element != null && Children.Contains(element))
                    return element;

                depObj = depObj is Visual ? VisualTreeHelper.GetParent(depObj) : LogicalTreeHelper.GetParent(depObj);
            }

            return null;
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);

            isDragInProgress = false;
            origCursorLocation = e.GetPosition(this);
            ElementBeingDragged = FindCanvasChild(e.Source as DependencyObject);
            if (ElementBeingDragged == null)
                return;

            var left = GetLeft(ElementBeingDragged);
            var right = GetRight(ElementBeingDragged);
            modifyLeftOffset = !double.IsNaN(left) || double.IsNaN(right);
            origHorizontalOffset = modifyLeftOffset ? (double.IsNaN(left) ? 0 : left) : right;
            newHorizontalOffset = origHorizontalOffset;
            isDragInProgress = true;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);

            if (ElementBeingDragged == null || !isDragInProgress)
                return;

            var moved = e.GetPosition(this).X - origCursorLocation.X;
            if (modifyLeftOffset)
            {
                newHorizontalOffset = origHorizontalOffset + moved;
                SetLeft(ElementBeingDragged, newHorizontalOffset);
            }
            else
            {
                newHorizontalOffset = origHorizontalOffset - moved;
                SetRight(ElementBeingDragged, newHorizontalOffset);
            }
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);

            ElementBeingDragged = null;
            isDragInProgress = false;
        }

        #endregion Methods
    }
}
