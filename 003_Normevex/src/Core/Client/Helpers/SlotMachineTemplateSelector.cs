/*
 * Chooses the DataTemplate for an item in the machine and slot view. Templates are looked up by
 * key from the nearest enclosing UserControl. A Machine gets "Machine", and a Slot gets a key
 * derived from its module, with "NotConfigured" and "DefaultSlot" as fallbacks. Null items and
 * other types get no template, and any exception is logged and yields null.
 */
using Normevex.Core.Client.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Normevex.Core.Client.Helpers
{
    public class SlotMachineTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            try
            {
                string templateName = string.Empty;

                DataTemplate template = null;

                if (item == null)
                {
                    return null;
                }

                var control = container.TryFindParent<UserControl>();


                // This is an exact type match, so a subclass of Machine gets no template. Slot is
                // tested with is and also accepts subclasses.
                if (item.GetType().Equals(typeof(Machine)))
                {
                    template = (DataTemplate)control.TryFindResource("Machine");
                }
                else if (item is Slot)
                {
                    Module module = ((Slot)item).SlotModule;

                    // Set on the module before any of its properties are read below.
                    module.UseActiveRecord = true;

                    if (module.Name == "NotConfigured" || (module.SlotNumber == 0 && module.Name == "Empty".Translate()))
                    {
                        template = (DataTemplate)control.TryFindResource("NotConfigured");
                    }
                    else
                    {
                        // A redundant SAM on a module of the RCM type id uses the shared
                        // "RedundantSAMRCM" key. Every other module uses its ModuleType name as
                        // the key.
                        if (module.RedundantSAMPresent && module.TypeId == ConfigurationRetrieve.RCM_TYPE_ID)
                        {
                            templateName = "RedundantSAMRCM";
                        }
                        else
                        {
                            templateName = ((ModuleType)module.Meta).Name;
                        }

                        DataTemplate typeTemplate = (DataTemplate)control.TryFindResource(templateName);
                        
                        if (typeTemplate.IsNull())
                        {
                            //no resource for the type, return a default
                            template = (DataTemplate)control.TryFindResource("DefaultSlot");;
                        }
                        else
                        {
                            template = typeTemplate;
                        }

                        
                    }
                }

                return template;
            }
            catch (Exception ex)
            {
                ex.Log("Slot Machine Resource Not Found");
            }
            return null;
        }
    }
}
