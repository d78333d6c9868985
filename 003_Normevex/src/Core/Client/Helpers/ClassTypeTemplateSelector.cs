/*
 * Picks a DataTemplate for an INameId item from the resources visible to the container, keyed by
 * NameId followed by Append. Example: NameId "Pump" with Append "Small" looks up "PumpSmall". When
 * there is no match, it returns the "NullContent" resource, or null if the container is not a
 * FrameworkElement.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Client.Helpers
{
    public class ClassTypeTemplateSelector : DataTemplateSelector
    {
        public string Append { get; set; }

        public ClassTypeTemplateSelector()
        {
            Append = string.Empty;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            // Outside the try, so a "NullContent" resource that is not a DataTemplate throws from
            // here.
            var emptyValue = (DataTemplate)element?.TryFindResource("NullContent");

            var enumValue = item as INameId;
            if (enumValue == null)
            {
                return emptyValue;
            }
            if (!element.IsNull())
            {
                try
                {
                    var template = element.TryFindResource(enumValue.NameId + Append);
                    if (template != null)
                    {
                        // A found resource that is not a DataTemplate fails this cast; the warning
                        // is logged and the fallback is kept.
                        emptyValue = (DataTemplate)template;
                    }
                }
                catch (Exception e)
                {
                    Log.AtWarning($"Data Template Not Found ({enumValue.NameId}) with error {e}");
                }
            }

            return emptyValue;
        }
    }
}
