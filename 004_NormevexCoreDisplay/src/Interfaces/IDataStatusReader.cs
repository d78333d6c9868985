/*
 * Returns machine-state values for a measurement between two UTC times, capped at maxCount and
 * read through the given buffered retrieval.
 */
using System;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IDataStatusReader
    {
        List<NormevexValue> GetMachineStateByDataStatus(in Guid<IAsset> measurementId, DateTime fromTimeUtc, DateTime toTimeUtc, int maxCount, IBufferedDataRetrieval dataRetrieval);
    }
}
