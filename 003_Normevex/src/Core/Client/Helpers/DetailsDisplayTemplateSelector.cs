/*
 * Chooses the graph template for a measurement's details view by looking templates up by name in
 * the window that hosts the container. Diagnostics rates, free-space and days-remaining values get
 * the dynamic standard graph. Other measurements get a template chosen from the signs of their
 * Maximum and Minimum. Any failure is swallowed, and whatever template was found so far is
 * returned.
 */
namespace Normevex.Core.Client.Helpers
{
   using System;
   using System.Windows;
   using System.Windows.Controls;

   using Normevex.Core.Domain;
   using Normevex.Core.Extensions;

   public class DetailsDisplayTemplateSelector : DataTemplateSelector
   {
      public override DataTemplate SelectTemplate(object item, DependencyObject container)
      {
         DataTemplate resultdataTemplate = null;

         // check for null. do this first so you get the default message 
         if (item == null)
         {
            return null;
         }

         try
         {
            Window window = container.TryFindParent<Window>();
            // The standard graph is looked up first as the fallback. It stays when no later branch
            // matches, e.g. Maximum 0 with Minimum 0, and when a later step throws, e.g. because
            // item is not a Measurement.
            resultdataTemplate = (DataTemplate)window.FindResource(DisplayTypes.StandardGraph.Name());

            var measurement = item as Measurement;
            var diag = Diagnostics.GetDiagnosticsType(measurement);

            if (diag == DiagnosticsDataType.DaysRemainingHD || diag == DiagnosticsDataType.DaysRemainingSD
                || diag == DiagnosticsDataType.EthrAdptrSentRate || diag == DiagnosticsDataType.EthrAdptRcvedRate
                || diag == DiagnosticsDataType.DiskWrittenRateHD || diag == DiagnosticsDataType.DiskReadRateHD
                || diag == DiagnosticsDataType.DiskWrittenRateSD || diag == DiagnosticsDataType.DiskReadRateSD
                || diag == DiagnosticsDataType.FreeSpaceInMBSD || diag == DiagnosticsDataType.FreeSpaceInMBHD)
            {
               resultdataTemplate = (DataTemplate)window.FindResource(DisplayTypes.DynamicStandardGraph.Name());
            }
            else
            {
               // Maximum 50 with Minimum -50 straddles zero and gets the zero-position graph, as
               // does Maximum 0 with Minimum -20. Maximum 50 with Minimum 0 gets the standard
               // graph.
               if (measurement.Maximum.IsPositive() && measurement.Minimum.IsNegative())
               {
                  resultdataTemplate = (DataTemplate)window.FindResource(DisplayTypes.ZeroPositionGraph.Name());
               }
               else if (measurement.Maximum.IsPositive() && measurement.Minimum.Is(0.0f))
               {
                  resultdataTemplate = (DataTemplate)window.FindResource(DisplayTypes.StandardGraph.Name());
               }
               else if (measurement.Maximum.Is(0.0f) && measurement.Minimum.IsNegative())
               {
                  resultdataTemplate = (DataTemplate)window.FindResource(DisplayTypes.ZeroPositionGraph.Name());
               }
            }
         }
         catch (Exception)
         {
         }

         return resultdataTemplate;
      }
   }
}
