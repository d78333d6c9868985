/*
 * Declares one shared routed UI command, AttributeUpdated, that WPF elements can bind, raise and
 * handle.
 */
using System.Windows.Input;

namespace Normevex.CoreDisplay
{
    public static class DisplayCommands
    {
        public static readonly RoutedUICommand AttributeUpdated = new RoutedUICommand(
            "AttributeUpdated", "AttributeUpdated", typeof(DisplayCommands)
        );
    }
}
