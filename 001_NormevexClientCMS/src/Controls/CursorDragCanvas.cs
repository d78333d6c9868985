/*
 * A WPF drag canvas that serves as a draggable cursor. It exposes dependency properties for
 * position, order, selection, tip text and dot visibility. When initialisation ends, it registers
 * with a TrackingElement obtained through TryFindParent and cached in Tracking. A left press
 * during a drag hides the dots of every same-named canvas, clears the tracker's selection and then
 * selects this canvas. A mouse move during a drag sets the tracker's UseVertical flag.
 */
using Normevex.Core.Extensions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Normevex.CoreDisplay.Controls;

namespace Normevex.Client.CMS.Controls
{
    public class CursorDragCanvas : DragCanvas
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(Point), typeof(CursorDragCanvas), new PropertyMetadata(default(Point)));

        public static readonly DependencyProperty OrderProperty = DependencyProperty.Register(nameof(Order), typeof(int), typeof(CursorDragCanvas), new PropertyMetadata(0));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(CursorDragCanvas), new PropertyMetadata(false));

        public static readonly DependencyProperty CursorTipProperty = DependencyProperty.Register(nameof(CursorTip), typeof(string), typeof(CursorDragCanvas), new PropertyMetadata(null));

        public static readonly DependencyProperty ShowDotProperty = DependencyProperty.Register(nameof(ShowDot), typeof(Visibility), typeof(CursorDragCanvas), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Raised by the IsSelected setter on every assignment, even when the value is unchanged.
        /// It is not raised when bindings or direct SetValue calls change the property, because
        /// those bypass the CLR wrapper.
        /// </summary>
        public EventHandler OnIsSelectedChanged;

        TrackingElement tracking;
        public TrackingElement Tracking
        {
            get
            {
                // Only a non-null result is cached, so while no parent is found, the lookup runs
                // again on each access.
                return tracking ?? (tracking = this.TryFindParent<TrackingElement>());
            }
        }

        public int Order
        {
            get { return (int)GetValue(OrderProperty); }
            set { SetValue(OrderProperty, value); }
        }

        public string CursorTip
        {
            get { return (string)GetValue(CursorTipProperty); }
            set { SetValue(CursorTipProperty, value); }
        }

        public Point Position
        {
            get { return (Point)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public Visibility ShowDot
        {
            get { return (Visibility)GetValue(ShowDotProperty); }
            set { SetValue(ShowDotProperty, value); }
        }

        public CursorDragCanvas()
        {
            // Assigning here gives the property a local value, which takes precedence over any
            // style setter for ShowDot.
            ShowDot = Visibility.Visible;
        }

        public TextBlock CursorTipText
        {
            get
            {
                // Returns the first TextBlock child, or null if there is none.
                foreach (UIElement element in Children)
                {
                    var textBlock = element as TextBlock;
                    if (textBlock != null) return textBlock;
                }

                return null;
            }
        }

        public override void EndInit()
        {
            base.EndInit();

            // If no TrackingElement is found, the canvas is never registered.
            Tracking?.RegisterCanvas(this);
        }

        public double FirstOrderHorizOffset
        {
            // This is the shared offset divided by this cursor's position in the order; for
            // example, an offset of 30 with an Order of 3 gives 10.
            get { return newHorizontalOffset / Order; }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set
            {
                SetValue(IsSelectedProperty, value);
                OnIsSelectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);

            // The rest of this method runs only when the base class has identified an element to
            // drag.
            if (ElementBeingDragged == null) return;

            if (Tracking != null)
            {
                //Hide every dot of cursors with this name
                Tracking.GetCanvases(Name).ForEach(c => c.ShowDot = Visibility.Hidden);

                //Deselect every cursor then select the clicked on
                Tracking.ClearSelection();
            }
            // This is set after ClearSelection, so this canvas is left as the only selected
            // cursor.
            IsSelected = true;
        }

        public override UIElement FindCanvasChild(DependencyObject depObj)
        {
            foreach (object child in Children)
            {
                // The depObj argument is ignored, and the first Path child is always treated as
                // the draggable element.
                if (child is Path signalPath)
                    return signalPath;
            }

            return null;
        }

        public void MoveChildrenLeft(double offset)
        {
            foreach (UIElement child in Children)
            {
                // Every child receives the same absolute Left value rather than being shifted by
                // the offset.
                SetLeft(child, offset);
            }
        }

        public void MoveChildrenRight(double offset)
        {
            foreach (UIElement child in Children)
            {
                SetRight(child, offset);
            }
        }

        protected void UpdateCursorTip(MouseEventArgs e)
        {
            if (CursorTipText == null)
                return;

            // The tip follows the mouse's vertical position relative to this canvas.
            SetTop(CursorTipText, e.GetPosition(this).Y);

            // Among canvases sharing this Name, only the tip of the one under the mouse stays
            // visible, and the others collapse.
            foreach (CursorDragCanvas cursor in Tracking.GetCanvases(Name))
            {
                cursor.CursorTipText.Visibility = cursor.IsMouseOver ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);

            if (ElementBeingDragged == null || Tracking == null || !isDragInProgress) return;

            // The flag is set only while a drag is actually in progress.
            Tracking.UseVertical = true;
        }
    }
}
