/*
 * Checks whether a fast trend's non-null samples ever step back in time. It walks GetAll in order,
 * compares each sample's time with the latest in-order one, and can log the offending pair.
 */
using System;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core.Interfaces
{
    public static class FastTrendExtensions
    {
       public static bool IsOutOfOrder(this IFastTrend ft, bool logOnError = false)
        {
            NormevexValue previousItem = null;
            var previousTime = DateTime.MinValue;
            bool isOutOfOrder = false;

            foreach (var item in ft.GetAll())
            {
                if(item.IsNotNull())
                {
                    // The first sample is compared against DateTime.MinValue, so it can never be
                    // out of order. Only the first inversion is ever reported.
                    if (item.TimeValue < previousTime)
                    {
                        isOutOfOrder = true;
                        // Without logOnError the scan stops at the first inversion and logs
                        // nothing.
                        if (!logOnError)
                            break;
                        if (previousItem != null)
                            Log.AtError("FT Prev: "  + ft.Id.ToString() + " Time: " + previousItem.TimeValue.ToString("yyyy-MM-dd HH:mm:ss.fff") + " Value: " + previousItem.DataValue.ToString());
                        Log.AtError("FT OOO: " + ft.Id.ToString() + " Time: " + item.TimeValue.ToString("yyyy-MM-dd HH:mm:ss.fff") + " Value: ");
                        break;
                    }
                    else
                    {
                        // Only in-order samples become the baseline. For times 10:00, 10:05,
                        // 10:03, the third is compared with 10:05 and the method returns true.
                        previousTime = item.TimeValue;
                        previousItem = item;
                    }
                }

            }

            return isOutOfOrder;
        }
    }
}
