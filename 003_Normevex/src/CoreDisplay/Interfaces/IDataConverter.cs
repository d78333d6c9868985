using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Interfaces
{
    /// <summary>
    /// One step of a trace's data chain: changes the series in place for the trace and its
    /// container.
    /// </summary>
    public interface IDataConverter
    {
        void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config);
    }
}
