/*
 * Events handed back to subscribers. In SetpointPiAFManager, Reset and NewAFDatabase raise them on
 * a separate task.
 */
using System;
using OSIsoft.AF;
using OSIsoft.AF.PI;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public interface IAFManagerEvents
    {
        event Action<Guid> NewAFDatabaseEvent;
        event Action ResetEvent;
        void NewAFDatabase(Guid recordId);
        void Reset();
    }
}
