/*
 * Marks a trace as not OK when any loaded series tied to it, other than speed series, has a
 * non-null point whose status includes the NotOK flag.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Indicates whether any non-speed data from any TSD of the Trace is 'Not OK'.
    /// </summary>
    public class TimeSeriesErrorAndStatusConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, Core.Interfaces.IObjectIndexer config)
        {
            trace.NotOk = IsNotOK(timeSeriesData, trace);
        }


        public static bool IsNotOK(IList<TimeSeriesData> series, Trace trace)
        {
            // Series are matched to the trace by AssociatedId. An empty list, or no matching
            // non-speed series, gives false.
            return series.Where(t => t.AssociatedId == trace.Id).Where(t => !DataReference.IsSpeedReference(t.RelationshipTypeID)).Any(t => ContainsState(t, DataStatus.NotOK));
        }

        public static bool ContainsState(TimeSeriesData tsd, DataStatus errorState)
        {
            // HasFlag counts a point even when other status bits are set alongside NotOK.
            return tsd.Points.Any(pt => pt != null && pt.Status.HasFlag(errorState));
        }
    }
}
