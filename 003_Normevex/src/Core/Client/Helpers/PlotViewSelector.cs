/*
 * Picks the plot template for an item from its NameId property, read at runtime, and falls back to
 * the NullContent template.
 */
namespace Normevex.Core.Client.Helpers
{
   using System;
   using System.Windows;
   using System.Windows.Controls;

   using Normevex.Core.Extensions;

   public class PlotViewSelector : DataTemplateSelector
   {
      public override DataTemplate SelectTemplate(object item, DependencyObject container)
      {
          FrameworkElement element = container as FrameworkElement;
          DataTemplate notFoundTemplate = (DataTemplate)element.TryFindResource("NullContent");

         if (item == null)
         {
            return notFoundTemplate;
         }

         // With dynamic, any item type that has a NameId works. An item without one throws, the
         // error is logged as a warning, and NullContent is returned.
         dynamic arg = item;
         try
         {
            // "Magnified" and "Timeline" pick their own views, and any other NameId gets the
            // analysis view.
            object template = (arg.NameId == "Magnified") 
               ? element.TryFindResource("MagnifiedPlotView") 
               : (arg.NameId == "Timeline") ? element.TryFindResource("TimelinePlotView")
                                            : element.TryFindResource("AnalysisPlotView");
            // TryFindResource returns null for a missing key, so NullContent is kept.
            if (template != null)
            {
               notFoundTemplate = (DataTemplate)template;
            }
         }
         catch (Exception ex)
         {
            Log.AtWarning(string.Format("Data Template Not Found ({0}) with error {1}", item.GetType().Name, ex.Message));
         }
            return notFoundTemplate;
      }
   }
}
