/*
 * Attached properties that size one element to the largest rectangle of a given width-to-height
 * Ratio that fits inside another element. Setting Observe on a target hooks the observed element's
 * SizeChanged event, and each resize recomputes the target's Width and Height. The SyncWidth and
 * SyncHeight switches are read from the observed element, not from the target.
 */
using System;
using System.Windows;

namespace Normevex.CoreDisplay
{
    public class SquareSizeObserver
    {
        /// <summary>
        /// Width divided by height, defaulting to 1 for a square.
        /// </summary>
        public static readonly DependencyProperty RatioProperty =
            DependencyProperty.RegisterAttached("Ratio", typeof (double), typeof (SquareSizeObserver),
                new PropertyMetadata(1d));

        public static double GetRatio(DependencyObject obj)
        {
            return (double) obj.GetValue(RatioProperty);
        }

        public static void SetRatio(DependencyObject obj, double value)
        {
            obj.SetValue(RatioProperty, value);
        }

        public static readonly DependencyProperty ObserveProperty =
            DependencyProperty.RegisterAttached("Observe", typeof (FrameworkElement), typeof (SquareSizeObserver),
                new UIPropertyMetadata(null, OnObserveChanged));

        public static FrameworkElement GetObserve(FrameworkElement elem)
        {
            return (FrameworkElement) elem.GetValue(ObserveProperty);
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
            // Both must be FrameworkElements; the handler attached to the observed element
            // captures the target.
            if (depObj is FrameworkElement && e.NewValue is FrameworkElement) {
                (e.NewValue as FrameworkElement).SizeChanged += (s, e2) => OnSizeChanged(depObj as FrameworkElement, s, e2);
            }
        }

        private static void OnSizeChanged(FrameworkElement source, object sender, RoutedEventArgs e)
        {
            // Ignores SizeChanged events routed from other elements, reacting only when the
            // observed element raised it itself.
            if (!sender.Equals(e.OriginalSource))
                return;
            
            var observedElement = e.OriginalSource as FrameworkElement;
            if(observedElement != null)
            {
                // ReSharper disable once SuspiciousTypeConversion.Global
                bool useWidth = observedElement.ActualWidth < observedElement.ActualHeight;

                // Starts from the shorter side, then shrinks to fit: at ratio 2, 200x300 gives
                // 200x100 and 300x100 gives 200x100; at ratio 4, 300x100 first gives 400x100, and
                // the width clamp turns that into 300x75.
                var newWidth = useWidth ? observedElement.ActualWidth : observedElement.ActualHeight*GetRatio(source);
                var newHeight = useWidth ? observedElement.ActualWidth/GetRatio(source) : observedElement.ActualHeight;

                if (newHeight > observedElement.ActualHeight) {
                    newWidth = observedElement.ActualHeight*GetRatio(source);
                    newHeight = observedElement.ActualHeight;
                }

                if (newWidth > observedElement.ActualWidth) {
                    newWidth = observedElement.ActualWidth;
                    newHeight = observedElement.ActualWidth/GetRatio(source);
                }

                if (GetSyncWidth(observedElement)) {
                    // A size is assigned only when unset (NaN) or more than one unit away, so tiny
                    // differences do not cause a reassignment.
                    if (double.IsNaN(source.Width) || Math.Abs(source.Width - newWidth) > 1)
                        source.Width = newWidth;
                }

                if (GetSyncHeight(observedElement)) {
                    if (double.IsNaN(source.Height) || Math.Abs(source.Height - newHeight) > 1)
                        source.Height = newHeight;
                }
            }

        }

    }
}
