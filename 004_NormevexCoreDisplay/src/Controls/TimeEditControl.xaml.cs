/*
 * Provides a draggable cursor canvas that finds its enclosing TrackingElement on first use, caches
 * it, and registers with it once initialization ends. Canvases that share the same Name act as one
 * row: pressing on a draggable child hides the dot on every canvas in that row, clears the
 * tracker's selection and selects this canvas. While a drag is in progress, mouse moves switch the
 * tracker to vertical use. Children are found by type: the first Path is the drag target and the
 * first TextBlock is the tip label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Controls
{
    public class CursorDragCanvas : DragCanvas
    {
        #region Events

        /// <summary>
        /// Raised by the IsSelected CLR setter on every assignment, even when the value does not
        /// change.
        /// </summary>
        public EventHandler OnIsSelectedChanged;

        #endregion Events

        #region Fields

        private TrackingElement tracking;

        #endregion Fields

        #region Properties

        public TrackingElement Tracking
        {
            get
            {
                // The visual-tree search is cached, but a null result is not, so lookups repeat
                // until a parent is found.
                if (tracking == null)
                    tracking = this.TryFindParent<TrackingElement>();

                return tracking;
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
            ShowDot = Visibility.Visible;
        }

        public TextBlock CursorTipText
        {
            get
            {
                // Returns the first TextBlock child, or null when there is none.
                foreach (UIElement child in Children)
                    if (child is TextBlock)
                        return (TextBlock)child;

                return null;
            }
        }

        #endregion Properties

        #region Methods

        public override void EndInit()
        {
            base.EndInit();

            // Registration waits until EndInit so that the element is in place when the parent is
            // searched for.
            if (Tracking != null)
                Tracking.RegisterCanvas(this);
        }

        public double FirstOrderHorizOffset
        {
            get
            {
                // Scales the inherited offset by the cursor's order, e.g. an offset of 30 with
                // Order 3 gives 10; Order defaults to 0, so it must be set before this is read.
                return newHorizontalOffset / Order;
            }
        }


        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set
            {
                // WPF bindings and styles set the property directly and skip this wrapper, so they
                // do not raise OnIsSelectedChanged.
                SetValue(IsSelectedProperty, value);
                if (OnIsSelectedChanged != null)
                    OnIsSelectedChanged.Invoke(this, new EventArgs());
            }
        }


        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The base call runs first so that ElementBeingDragged reflects this press before it
            // is checked.
            base.OnPreviewMouseLeftButtonDown(e);

            // If no element is being clicked, we don't want to change the selection
            if (ElementBeingDragged == null)
                return;

            if (Tracking != null)
            {
                // Hide the dot on cursors in the same row
                Tracking.GetCanvases(Name).ForEach(c => c.ShowDot = Visibility.Hidden);

                // Clear the selection
                Tracking.ClearSelection();
            }

            // Mark this canvas as selected
            IsSelected = true;
        }

        /// <summary>
        /// Ignores depObj and returns the first Path child, so only that shape can be dragged.
        /// </summary>
        public override UIElement FindCanvasChild(DependencyObject depObj)
        {
            foreach (var item in Children)
                if (item is Path)
                    return item as UIElement;

            return null;
        }

        public void MoveChildrenLeft(double offset)
        {
            // Sets the same absolute Left on every child rather than shifting each child by the
            // offset.
            foreach (UIElement item in this.Children)
                Canvas.SetLeft(item, offset);
        }

        public void MoveChildrenRight(double offset)
        {
            foreach (UIElement item in this.Children)
                Canvas.SetRight(item, offset);
        }

        protected void UpdateCursorTip(MouseEventArgs e)
        {
            if (CursorTipText == null)
                return;
            // Moves the tip label vertically to follow the mouse Y within this canvas.
            Canvas.SetTop(CursorTipText, e.GetPosition(this).Y);

            // Shows the tip only on the row's canvas that is under the mouse and collapses it on
            // the others.
            foreach (var canvas in Tracking.GetCanvases(Name))
                canvas.CursorTipText.Visibility = canvas.IsMouseOver ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);

            if (ElementBeingDragged == null || Tracking == null)
                return;

            // Vertical mode is switched on only after the base class reports an active drag, not
            // on a plain hover.
            if (isDragInProgress)
            {
                Tracking.UseVertical = true;
            }
        }
        #endregion Methods

        #region Dependency Properties

        public static readonly DependencyProperty PositionProperty =
           DependencyProperty.Register(
           "Position", typeof(Point), typeof(CursorDragCanvas),
           new PropertyMetadata(new Point()));

        public static readonly DependencyProperty OrderProperty =
          DependencyProperty.Register(
          "Order", typeof(int), typeof(CursorDragCanvas),
          new PropertyMetadata(0));

        public static readonly DependencyProperty IsSelectedProperty =
         DependencyProperty.Register(
         "IsSelected", typeof(bool), typeof(CursorDragCanvas),
         new PropertyMetadata(false));

        public static readonly DependencyProperty CursorTipProperty =
         DependencyProperty.Register(
         "CursorTip", typeof(string), typeof(CursorDragCanvas),
         new PropertyMetadata(null));

        /// <summary>
        /// Defaults to Visible, which the constructor also sets explicitly.
        /// </summary>
        public static readonly DependencyProperty ShowDotProperty =
         DependencyProperty.Register(
         "ShowDot", typeof(Visibility), typeof(CursorDragCanvas),
         new PropertyMetadata(Visibility.Visible));

        #endregion Dependency Properties
    }
}
