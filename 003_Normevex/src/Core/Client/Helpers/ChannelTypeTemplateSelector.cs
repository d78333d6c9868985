/*
 * Chooses the data template for a channel item by looking up named resources from the container
 * element. A null item gets the "NullContent" template; otherwise a phase-trigger channel gets
 * "ChannelBarSpeed" and any other channel gets "ChannelBarRack". If the chosen resource is not
 * found or a lookup throws, "NullContent" is returned and the failure is logged.
 */
using Normevex.Core.Domain.CMS;
using System.Windows.Controls;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class ChannelTypeTemplateSelector : DataTemplateSelector
    {
        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            var element = container as System.Windows.FrameworkElement;
            var resourceKey = (System.Windows.DataTemplate)element.TryFindResource("NullContent");
            try
            {
                if (item == null) return resourceKey;
                // dynamic defers IsPhaseTrigger and NameId to runtime binding, so an item without
                // them throws here and lands in a catch block rather than failing at compile time.
                dynamic channel = item;
                object AddResource;
                if (!Normevex.Core.Extensions.PreconditionExtensions.IsNull(element))
                {
                    try
                    {
                        AddResource = null;
                        if (channel.IsPhaseTrigger())
                        {
                            AddResource = element.TryFindResource("ChannelBarSpeed");
                        }
                        else
                        {
                            AddResource = element.TryFindResource("ChannelBarRack");
                        }

                        if (AddResource != null)
                            resourceKey = (System.Windows.DataTemplate)AddResource;
                    }
                    catch (System.Exception e)
                    {
                        Log.AtWarning(string.Format("Data Template Not Found ({0}) with error {1}", channel.NameId, e.Message));
                    }
                }
            }
            catch (System.Exception ex)
            {
                        Normevex.Core.Extensions.CoreExtensions.Log(ex, "Class Type Not found", "", "Core/Client/Helpers/ChannelTypeTemplateSelector.cs", "SelectTemplate", 59);
            }

            return resourceKey;
        }
    }
}
