using System;
using System.IO;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Gives internal diagnostic data to be stored beside the fast trend data of a moment.
    /// </summary>
    public interface IInternalDiagnosticDataProvider
    {
        Stream GetFastTrendDataSnapshot(DateTime timestamp, bool getSnapshotImmediately = false);
    }
}
