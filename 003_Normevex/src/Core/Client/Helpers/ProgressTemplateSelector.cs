/*
 * Picks the template for a progress view model by using its ProgressType as a resource key, found
 * from the window that contains the item; items that are not IProgressViewModel get no template.
 */
using System.Windows;
using System.Windows.Controls;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Client.Helpers
{
    public class ProgressTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var vm = item as IProgressViewModel;
            if (item == null || vm == null) return null;

            var ownerWindow = container.TryFindParent<Window>();
            var type = vm.ProgressType;
            var result = ownerWindow?.FindResource(type);
            return (DataTemplate)result;
        }
    }
}
