/*
 * Exports configuration under chosen root locations, reports progress as a percentage with a
 * message, and accepts a cancellation source.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

using System;
using System.Threading;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IConfigExporter
    {
        IList<Location> GetRoots();
        bool Export(IList<Location> roots, Action<float/*percentage*/, string/*information*/> progress, CancellationTokenSource cancellationToken);
    }
}
