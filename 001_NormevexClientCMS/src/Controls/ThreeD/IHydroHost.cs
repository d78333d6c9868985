/*
 * Declares what a hydro cursor's host exposes: clearing its content, the selected pole index, and
 * several trace lists.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls.ThreeD
{
    public interface IHydroHost
    {
        void ClearAll();

        int GetSelectedPoleIndex();
        List<Trace> Traces { get; }
        List<Trace> AllTraces { get; }
        List<Trace> LimitTraces { get; }
        List<Trace> SortedTraces { get; }
    }
}
