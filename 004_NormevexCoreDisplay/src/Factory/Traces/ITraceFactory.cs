/*
 * Declares creating the traces for a location, given the x-axis scale type.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Factory.Traces
{
    public interface ITraceFactory
    {
        IEnumerable<Trace> CreateTraces(Location location, ScaleType xScaleType);
    }
}
