/*
 * Places a single bordered text label inside a canvas at a point on the canvas edge, chosen by an
 * angle from 0 to 180 and a left or right direction. The constructor adds the label as the
 * canvas's first child. Every registered property change and every canvas resize calls Transform,
 * which refreshes the label's text, brush and width and then asks GetPosition for the label's
 * top-left corner. GetPosition splits the angle into top, side and bottom arcs, using
 * CalculateXPosition for the top and bottom arcs and CalculateYPosition for the side arc.
 */
namespace Normevex.CoreDisplay.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Normevex.Core;
    using Normevex.Core.Domain;
    using Normevex.Core.Extensions;

    public class TransducerOrientation : Canvas
    {
        /// <summary>
        /// Fixed label width when SizeToContent is off, and the label height assumed for every
        /// vertical placement and bottom-edge offset.
        /// </summary>
        public const double BoxSize = 20.0;
        /// <summary>
        /// All four properties share OnDependencyPropertyChanged, so setting any one of them
        /// repositions the label at once.
        /// </summary>
        private static readonly DependencyProperty TextContentProperty = DependencyProperty.Register("TextContent", typeof(string), typeof(TransducerOrientation), new PropertyMetadata(string.Empty, OnDependencyPropertyChanged));
        private static readonly DependencyProperty SizeToContentProperty = DependencyProperty.Register("SizeToContent", typeof(bool), typeof(TransducerOrientation), new PropertyMetadata(OnDependencyPropertyChanged));
        private static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(float), typeof(TransducerOrientation), new PropertyMetadata(0f, OnDependencyPropertyChanged));
        private static readonly DependencyProperty DirectionProperty = DependencyProperty.Register("Direction", typeof(OrientationDirection), typeof(TransducerOrientation), new PropertyMetadata(OnDependencyPropertyChanged));

        public TransducerOrientation()
        {
            SizeChanged += OnSizeChanged;
            AddShape();
        }

        /// <summary>
        /// Builds the label that Transform later positions; Transform only touches Children[0], so
        /// a second call adds a label that is never placed.
        /// </summary>
        public void AddShape()
        {
            var border = new Border { BorderThickness = new Thickness(1), Margin = new Thickness(0), Background = Brushes.Transparent, CornerRadius = new CornerRadius(0), BorderBrush = Brushes.Black };

            var child = new TextBlock { TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            // Overrides the black set above so the outline takes the text colour; Transform
            // repeats this on every update.
            border.BorderBrush = child.Foreground;
            border.Child = child;

            Children.Add(border);
        }

        public string TextContent
        {
            get => (string)GetValue(TextContentProperty);
            set => SetValue(TextContentProperty, value);
        }

        public bool SizeToContent
        {
            get => (bool)GetValue(SizeToContentProperty);
            set => SetValue(SizeToContentProperty, value);
        }

        public float Orientation
        {
            get => (float)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, Convert.ToSingle(value));
        }

        public OrientationDirection Direction
        {
            get => (OrientationDirection)GetValue(DirectionProperty);
            set => SetValue(DirectionProperty, value);
        }

        private void Transform()
        {
            if (GetValue(DirectionProperty) == DependencyProperty.UnsetValue)
            {
                return;
            }

            var boxsize = BoxSize;
            double yOffset = 0;
            // Assumes the first child is the border built by AddShape; the cast throws if a
            // non-FrameworkElement sits there.
            var element = (FrameworkElement)Children[0];

            var tElement = element.GetChild<TextBlock>();
            if (tElement.IsNotNull())
            {
                tElement.Text = TextContent;

                var border = element as Border;

                if (border != null)
                {
                    border.BorderBrush = tElement.Foreground;
                }

                if (!SizeToContent)
                {
                    element.Width = BoxSize;
                }
                else
                {
                    // Content-sized mode drops the outline, pads the text by 5 on each side and
                    // lets the width become automatic.
                    if (border != null)
                    {
                        border.BorderThickness = new Thickness(0);
                    }

                    var margin = tElement.Margin;
                    margin.Left = 5;
                    margin.Right = 5;
                    tElement.Margin = margin;
                    element.Width = double.NaN;
                    // Forces a layout pass so that ActualWidth below reflects the measured text
                    // rather than the previous width.
                    tElement.UpdateLayout();

                    boxsize = element.ActualWidth;
                    // GetPosition applies this one-box downward offset only when the angle is
                    // exactly 0.
                    yOffset = BoxSize;
                }
            }

            var position = GetPosition(Direction, Orientation, yOffset, boxsize, ActualWidth, ActualHeight);

            SetLeft(element, position.X);
            SetTop(element, position.Y);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Transform();
        }

        public static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = d as TransducerOrientation;
            if (box == null)
            {
                return;
            }

            box.Transform();
        }

        /// <summary>
        /// Maps the angle to a top-left corner. An angle of 0 centres the label on the top edge at
        /// topPosition, and (0,45] moves it along the top with y at 0. An angle in (45,135] pins x
        /// to the left or right edge and slides y down, and (135,180) mirrors the top arc onto the
        /// bottom. An angle of 180 centres it on the bottom. Negative angles take the top-arc
        /// branch, while angles above 180 or NaN log a warning and return (0,0).
        /// </summary>
        public static Point GetPosition(OrientationDirection orientation, float angle, double topPosition, double shapeWidth, double actualWidth, double actualHeight)
        {
            double x = 0, y = 0;
            if (angle == 0)
            {
                x = actualWidth / 2 - shapeWidth / 2;
                y = topPosition;
            }
            else if (angle <= 45)
            {
                x = CalculateXPosition(orientation, angle, shapeWidth, actualWidth);
            }
            else if (angle <= 135)
            {
                x = orientation == OrientationDirection.Left ? 0 : actualWidth - shapeWidth;
                y = CalculateYPosition(angle, actualHeight, BoxSize);
            }
            else if (angle < 180)
            {
                x = CalculateXPosition(orientation, 180 - angle, shapeWidth, actualWidth);
                y = actualHeight - BoxSize;
            }
            else if (angle == 180)
            {
                x = actualWidth / 2 - shapeWidth / 2;
                y = actualHeight - BoxSize;
            }
            else
            {
                Log.AtWarning("Invalid transducer angles");
            }

            return new Point(x, y);
        }

        /// <summary>
        /// Interpolates linearly from the top at 45 degrees to the bottom at 135, then clamps to
        /// [0, height - box]. With height 200 and box 20, yIntercept is 90, so 45 gives 0, 90 gives
        /// 90 (centred) and 135 gives 180.
        /// </summary>
        private static double CalculateYPosition(double orientation, double actualHeight, double boxSize)
        {
            var yIntercept = actualHeight / 2 - (boxSize / 2);
            var y = yIntercept * (orientation - 45) / 45;
            return Math.Max(Math.Min(y, actualHeight - boxSize), 0);
        }

        /// <summary>
        /// Offsets the centred x by midWidth times angle/45, with the angle negated for Left. With
        /// width 200 and element 20, midWidth is 90, so Right at 45 gives 180 (flush right), Left
        /// at 45 gives 0 and angle 0 gives 90. Only the low side is clamped, to 0.
        /// </summary>
        private static double CalculateXPosition(OrientationDirection direction, double angle, double elementWidth, double actualWidth)
        {
            var midWidth = (actualWidth / 2) - elementWidth / 2;
            if (direction == OrientationDirection.Left)
            {
                angle *= -1; // reverse calc
            }

            var val = midWidth + (midWidth * (angle / 45));
            return Math.Max(val, 0);
        }
    }
}
