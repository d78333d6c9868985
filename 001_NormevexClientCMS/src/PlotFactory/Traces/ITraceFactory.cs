/*
 * Declares trace creation for a location and x scale type, plus enums naming orbit trace parts and
 * recip channel options.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    public interface ITraceFactory
    {
        IEnumerable<Trace> CreateTraces(Location recipThrow, ScaleType xScaleType); 
    }

    public enum OrbitTraceTypes
    {
        Orbit,
        X,
        Y
    }

    public enum RecipChannelOptions
    {
        Head, Crank, GenericRecip, Other, Cylinder
    }
}
