/*
 * Declares a disposable cursor that is moved by pole index, and its host, which exposes several
 * trace lists and the selected pole and can clear everything.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls.ThreeD
{
    public interface IHydroCursor : IDisposable
    {
        IEnumerable<ChartValueDisplay> GetCurrentPosition();

        void Draw();

        void Move(int pole);
    }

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
