/*
 * Rescales, in place, each series whose non-null points are all below 1, so that its largest value
 * becomes 1. Null points are skipped and left null, and a series with no non-null points is not
 * changed.
 */
namespace Normevex.CoreDisplay.DataConverters
{
   using System.Collections.Generic;
   using System.Linq;

   using Normevex.Core;
   using Normevex.Core.Domain.CMS;
   using Normevex.CoreDisplay.Interfaces;

   /// <summary>
   /// Converter that scales series whose values are all below 1 so that the largest value becomes 1
   /// </summary>
   public class MultiplyConverter : IDataConverter
   {
      #region IDataConverter Members

      public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, Core.Interfaces.IObjectIndexer config)
      {
         foreach (var series in timeSeriesData)
         {
            if (series.Points.Any(s => s != null))
            {
               // True only when every non-null value is below 1. A single value of 1 or more
               // leaves the series unscaled.
               bool anyLessThan1 =
                  series.Points.Where(s => s != null)
                     .All(s => s.DataValue < 1);

               if (anyLessThan1)
               {
                  var maxPoint = series.Points.Where(s => s != null).Max(s => s.DataValue);

                  // A maximum of zero or less is skipped. This avoids dividing by zero and avoids
                  // flipping signs with a negative factor.
                  if (maxPoint > 0)
                  {
                     // For example, a maximum of 0.25 gives a factor of 4, so 0.1 becomes 0.4 and
                     // 0.25 becomes 1.
                     var multiply = 1 / maxPoint;

                     foreach (var point in series.Points.Where(s => s != null))
                     {
                        point.DataValue *= multiply;
                     }
                  }
               }
            }
         }
      }

      #endregion
   }
}
