/*
 * Marks a trace as not OK when any series associated with it, apart from speed reference series,
 * holds a point flagged ErrorNotOK.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class TimeSeriesErrorAndStatusConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            trace.NotOk = TimeSeriesErrorAndStatusConverter.IsNotOK(timeSeriesData, trace);
        }

        public static bool IsNotOK(IList<TimeSeriesData> series, Trace trace)
        {
            var dsrs = series.Where(t => { return t.AssociatedId == trace.Id; });

            foreach(var dsr in dsrs)
            {
                // Speed reference series are ignored, so an error on the speed input alone does
                // not mark the trace here.
                if(!DataReference.IsSpeedReference(dsr.RelationshipTypeID))
                {
                    if(TimeSeriesErrorAndStatusConverter.ContainsState(dsr, DataStatus.ErrorNotOK))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static bool ContainsState(TimeSeriesData tsd, DataStatus errorState)
        {
            // Null points are skipped; a point counts when its status includes the given flag,
            // even alongside other flags.
            return tsd.Points.Any(pt => pt != null && EnumExtensions.HasFlag(pt.Status, errorState));
        }
    }
}
