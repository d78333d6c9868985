/*
 * Sizes an element to fit inside another element's box while keeping a set width-to-height ratio.
 * Setting Observe on an element hooks the observed element's SizeChanged. Each resize then works
 * out the largest box with that ratio that fits, and writes it to the element's Width and/or
 * Height.
 */
using System;
using System.Windows;

namespace Normevex.Client.CMS.Controls
{
    public class SquareSizeObserver
    {
        public static double GetRatio(DependencyObject obj)
        {
            return (double)obj.GetValue(RatioProperty);
        }
        public static void SetRatio(DependencyObject obj, double value)
        {
            obj.SetValue(RatioProperty, value);
        }

        /// <summary>
        /// Ratio is width divided by height, with a default of 1.0 for a square. It is read from
        /// the element being sized, not from the observed one.
        /// </summary>
        public static readonly DependencyProperty RatioProperty =
            DependencyProperty.RegisterAttached("Ratio", typeof(double), typeof(SquareSizeObserver), new PropertyMetadata(1.0));

        public static readonly DependencyProperty ObserveProperty =
            DependencyProperty.RegisterAttached("Observe", typeof(FrameworkElement), typeof(SquareSizeObserver),
                                                new UIPropertyMetadata(null, OnObserveChanged));

        public static FrameworkElement GetObserve(FrameworkElement elem)
        {
            return (FrameworkElement)elem.GetValue(ObserveProperty);
        }

        public static void SetObserve(FrameworkElement elem, FrameworkElement value)
        {
            elem.SetValue(ObserveProperty, value);
        }

        public static readonly DependencyProperty SyncWidthProperty =
            DependencyProperty.RegisterAttached("SyncWidth", typeof(bool), typeof(SquareSizeObserver),
                                                new UIPropertyMetadata(true));

        public static bool GetSyncWidth(FrameworkElement elem)
        {
            return (bool)elem.GetValue(SyncWidthProperty);
        }

        public static readonly DependencyProperty SyncHeightProperty =
            DependencyProperty.RegisterAttached("SyncHeight", typeof(bool), typeof(SquareSizeObserver),
                                                new UIPropertyMetadata(true));

        public static bool GetSyncHeight(FrameworkElement elem)
        {
            return (bool)elem.GetValue(SyncHeightProperty);
        }

        private static void OnObserveChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            if (depObj is FrameworkElement)
            {
                if (e.NewValue is FrameworkElement observedElement)
                {
                    // The lambda keeps depObj so the handler knows which element to resize. Every
                    // new Observe value adds another handler, and earlier observed elements stay
                    // subscribed.
                    observedElement.SizeChanged += (s, e2) =>
                        OnSizeChanged((FrameworkElement)depObj, s, e2);
                }
            }
        }

        private static void OnSizeChanged(FrameworkElement source, object sender, RoutedEventArgs e)
        {
            // Only size changes raised by the observed element itself are handled.
            if (sender != e.OriginalSource || !(e.OriginalSource is FrameworkElement observed))
                return;

            double width, height;

            // For a tall box of 200×500 at ratio 1, width is 200 and height is 200. For a wide box
            // of 400×300 at ratio 2, the first guess is 600×300. That is too wide, so it is
            // clamped to 400×200.
            if (observed.ActualWidth < observed.ActualHeight)
            {
                width = observed.ActualWidth;
                height = observed.ActualWidth / GetRatio(source);

                if (height > observed.ActualHeight)
                {
                    width = observed.ActualHeight * GetRatio(source);
                    height = observed.ActualHeight;
                }
            }
            else
            {
                width = observed.ActualHeight * GetRatio(source);
                height = observed.ActualHeight;

                if (width > observed.ActualWidth)
                {
                    width = observed.ActualWidth;
                    height = observed.ActualWidth / GetRatio(source);
                }
            }

            // SyncWidth and SyncHeight are read from the observed element and both default to
            // true. Width is written only when it is NaN (WPF's Auto) or differs by more than 1
            // unit, which skips sub-pixel rewrites during layout.
            if (GetSyncWidth(observed))
            {
                if (double.IsNaN(source.Width) || Math.Abs(source.Width - width) > 1.0)
                {
                    source.Width = width;
                }
            }

            if (GetSyncHeight(observed))
            {
                if (double.IsNaN(source.Height) || Math.Abs(source.Height - height) > 1.0)
                {
                    source.Height = height;
                }
            }
        }
    }
}
