using System;
using System.Collections.Generic;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Keeps the transient state of the measurements of a configuration from the data passed in.
    /// </summary>
    public interface ITransientService
    {
        void Start();

        void Initialize(IList<Record> configRecords);

        void ProcessData(IList<IFastTrend> dataIn);

        bool IsTransient(Guid measId);
    }
}
