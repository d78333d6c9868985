/*
 * Picks a DataTemplate for an item by looking up resources by name from the container. The lookup
 * order is the item's runtime type name plus Append, then its ViewName plus Append when it is
 * IViewSelectable, then "Fallback" plus Append. If all of these miss, the plain "Fallback"
 * resource is used.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Client.Helpers
{
    public class TypeTemplateSelector : DataTemplateSelector
    {
        public TypeTemplateSelector()
        {
            this.Append = string.Empty;
        }

        /// <summary>
        /// Suffix added to every lookup except the initial plain fallback; Append "Compact" turns
        /// an item of type Pump into a search for "PumpCompact".
        /// </summary>
        public string Append { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            // Resolved before the item is checked, so a null item or any failed lookup still gets
            // the plain fallback; with no FrameworkElement container the result is null.
            var template = element != null ? (DataTemplate)element.TryFindResource("Fallback") : null;

            if (item == null || element == null)
            {
                return template;
            }

            try
            {
                DataTemplate found = null;
                try
                {
                    found = element.TryFindResource(item.GetType().Name + this.Append) as DataTemplate;

                    if (found == null)
                    {
                        // An empty ViewName skips this lookup.
                        if (item is IViewSelectable && ((IViewSelectable)item).ViewName != string.Empty)
                        {
                            found = element.TryFindResource(((IViewSelectable)item).ViewName + this.Append) as DataTemplate;
                        }
                        if (found == null)
                        {
                            found = element.TryFindResource("Fallback" + this.Append) as DataTemplate;
                        }
                    }

                    if (found != null)
                    {
                        template = found;
                    }
                }
                catch (Exception exc)
                {
                    // Lookup errors are logged as warnings, and the plain fallback is returned.
                    Core.Log.AtWarning(exc.Message);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Class Type Not found");
            }
            return template;
        }
    }
}
