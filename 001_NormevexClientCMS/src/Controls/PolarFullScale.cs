/*
 * Draws one radial tick mark just outside a circle inscribed in the control, with a numeric label
 * at its outer end. Changes to Orientation, Scale or the control's size clear the canvas and
 * rebuild the tick and label from the current property values. Other properties are only read
 * during a rebuild.
 */
using Normevex.Core.Client.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Normevex.Client.CMS.Controls
{
    public class PolarFullScale : UnclippedCanvas
    {
        /// <summary>
        /// Brush for the label text.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register("Foreground", typeof (Brush), typeof (PolarFullScale),
                new PropertyMetadata(Brushes.Black));

        /// <summary>
        /// Degrees added to StartAngle; a change triggers a rebuild.
        /// </summary>
        private static readonly DependencyProperty OrientationProperty =
         DependencyProperty.Register("Orientation", typeof(float), typeof(PolarFullScale),
                 new PropertyMetadata((float)0, OnDependencyPropertyChanged));

        /// <summary>
        /// Degrees from the top of the circle. It has no change callback, so a new value shows only
        /// at the next rebuild.
        /// </summary>
        public static readonly DependencyProperty StartAngleProperty =
            DependencyProperty.Register("StartAngle", typeof (double), typeof (PolarFullScale),
                new PropertyMetadata((double) 0));

        /// <summary>
        /// Value printed as the label; a change triggers a rebuild.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty =
            DependencyProperty.Register("Scale", typeof (double), typeof (PolarFullScale),
                new PropertyMetadata((double) 0, OnDependencyPropertyChanged));

        /// <summary>
        /// Tick ends as multiples of the radius (half the width). With width 200, the radius is 100
        /// and the tick runs from 109 to 100 pixels from the centre.
        /// </summary>
        public const double Top = 1.09;
        public const double Bottom = 1.0;

        public static readonly DependencyProperty SubUnitProperty =
            DependencyProperty.Register("SubUnit", typeof (string), typeof (PolarFullScale),
                new PropertyMetadata(""));

        public static readonly DependencyProperty UnitProperty =
            DependencyProperty.Register("Unit", typeof(string), typeof(PolarFullScale),
                new PropertyMetadata(""));

        public static readonly DependencyProperty LineBrushProperty =
            DependencyProperty.Register("LineBrush", typeof (Brush), typeof (PolarFullScale),
                new PropertyMetadata(Brushes.Black));

        /// <summary>
        /// The tick can only be placed once layout gives the control a width, so size changes drive
        /// the first draw.
        /// </summary>
        public PolarFullScale()
        {
            SizeChanged += OnSizeChanged;
        }

        public Brush Foreground
        {
            get { return (Brush) GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public float Orientation
        {
            get { return (float)GetValue(OrientationProperty);  }
            set { SetValue(OrientationProperty, Convert.ToSingle(value)); 

            }
        }

        public double StartAngle
        {
            get { return (double) GetValue(StartAngleProperty); }
            set { SetValue(StartAngleProperty, value); }
        }

        public double Scale
        {
            get { return (double) GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        public string SubUnit
        {
            get { return (string)GetValue(SubUnitProperty); }
            set { SetValue(SubUnitProperty, value); }
        }

        public string Unit
        {
            get { return (string)GetValue(UnitProperty); }
            set { SetValue(UnitProperty, value); }
        }

        public Brush LineBrush
        {
            get { return (Brush)GetValue(LineBrushProperty); }
            set { SetValue(LineBrushProperty, value); }
        }

        /// <summary>
        /// Shared change callback for Orientation and Scale; the cast skips objects of other types.
        /// </summary>
        public static void OnDependencyPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            (d as PolarFullScale)?.Transform();
        }

  

        private void Transform()
        {
            // Before layout ActualWidth is 0 and nothing can be placed; the later SizeChanged
            // redraws.
            if (ActualWidth == 0) return;
            // Clearing keeps repeated rebuilds from stacking old ticks and labels.
            Children.Clear();
            var radius = ActualWidth / 2;

            // Adding 270 puts 0 at the top, since screen y grows downward. For StartAngle 30 and
            // Orientation 0 the angle is 300°: cos 0.5 and sin −0.866 put the tick 30° clockwise
            // from the top.
            var startAngle = StartAngle + Orientation + 270;
            var p0 = PolarToCartesian(radius * Top, startAngle);
            var p1 = PolarToCartesian(radius * Bottom, startAngle);

            var geometry = new PathGeometry();
            // Open figure with one stroked line from the outer point to the inner point.
            var figure = new PathFigure(p0, new List<PathSegment> {new LineSegment(p1, true)}, false);
            geometry.Figures.Add(figure);

            var path = new Path
            {
                Stroke = LineBrush,
                StrokeThickness = 1,
                Data = geometry
            };

            Children.Add(path);

            var stackPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical

            };
            // "0.###" keeps at most three decimals, so 1.23456 becomes "1.235" and 2.5 stays
            // "2.5".
            var label = new TextBlock
            {
                Text = Scale.ToString("0.###"),
                Foreground = Foreground,
                TextAlignment = TextAlignment.Left
            };
            stackPanel.Children.Add(label);

            // Set the location relative to the parent control.
            Canvas.SetLeft(stackPanel, p0.X);
            // The label's top-left corner sits at the tick's outer end, so the text extends right
            // and down from there.
            Canvas.SetTop(stackPanel, p0.Y);

            Children.Add(stackPanel);
        }

        /// <summary>
        /// Converts degrees to radians and offsets by the control's centre. The x offset uses the
        /// width and the y offset uses the height.
        /// </summary>
        private Point PolarToCartesian(double amplitude, double angle)
        {
            return new Point(amplitude * Math.Cos(angle * Math.PI / 180) + ActualWidth / 2,
                amplitude * Math.Sin(angle * Math.PI / 180) + ActualHeight / 2);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Transform();
        }
    }
}
