/*
 * Defines an attached boolean property. When its value changes on a framework element, the
 * element's Loaded event is hooked, and once the element loads it is passed to the
 * RegisterSearchElement command handlers.
 */
using System.Windows;
using Normevex.Core.Client;

namespace Normevex.Client.CMS.Windows
{
    public class Search
    {
        public static readonly DependencyProperty RegisterProperty =
        DependencyProperty.RegisterAttached("Register", typeof(bool), typeof(Search),
                new UIPropertyMetadata(false, OnRegister));

        public static bool GetRegister(FrameworkElement elem)
        {
            return (bool)elem.GetValue(RegisterProperty);
        }

        public static void SetRegister(FrameworkElement elem, bool value)
        {
            elem.SetValue(RegisterProperty, value);
        }

        /// <summary>
        /// The new value is not read, so a change back to false also hooks Loaded. Targets that are
        /// not framework elements are ignored.
        /// </summary>
        private static void OnRegister(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
           // DependencyPropertyChangedEventArgs e contains the value of the dependency property somewhere
            var fe = depObj as FrameworkElement;
            if (fe != null)
            {
                fe.Loaded += Search_Loaded;
            }
        }

        static void Search_Loaded(object sender, RoutedEventArgs e)
        {
            UI.RaiseCommandHandlers(NormevexCommands.RegisterSearchElement, sender);
        }

    }
}
