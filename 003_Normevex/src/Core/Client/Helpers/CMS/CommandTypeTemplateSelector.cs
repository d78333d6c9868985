/*
 * Picks a DataTemplate by reading the container's DataContext as a Tuple<string, ICommand, Plot>,
 * reading the command's "Name" through GetProperty, and looking that name up as a resource key
 * from the container. A null item, a missing resource or any failure returns null, and failures
 * are logged as warnings naming the key tried.
 */
namespace Normevex.Core.Client.Helpers.CMS
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;

    public class CommandTypeTemplateSelector : DataTemplateSelector
    {
        public CommandTypeTemplateSelector()
            : base()
        {
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            DataTemplate template = null;
            if (item == null)
            {
                return template;
            }

            if (item.IsNotNull() && element.IsNotNull())
            {
                string lookUpItem = string.Empty;
                try
                {
                    // A DataContext of another type makes plotTuple null, so the next line throws;
                    // the catch turns that into a warning and a null template.
                    var plotTuple = element.DataContext as Tuple<string, ICommand, Plot>;
                    lookUpItem = plotTuple.Item2.GetProperty("Name") as string;
                    object res = null;
                    if (lookUpItem.IsNotNull())
                    {
                        // TryFindResource returns null when no resource has this key, which leaves
                        // the template null.
                        res = element.TryFindResource(lookUpItem);
                    }

                    if (res.IsNotNull())
                    {
                        template = (DataTemplate)res;
                    }
                }
                catch (Exception e)
                {
                    Log.AtWarning(string.Format("Data Template Not Found ({0}) with error {1}", lookUpItem, e.Message));
                }
            }

            return template;
        }
    }
}
