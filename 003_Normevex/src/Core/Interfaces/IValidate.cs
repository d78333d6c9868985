using System;
using System.Collections.Generic;
using System.Threading;
using Normevex.Core.Domain.Service;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A validator of a configuration that reports its findings through setValidationFunc, until
    /// the token is cancelled.
    /// </summary>
    public interface IValidate
    {
        string Id { get; }
        int GetValidationCount(IList<Record> recordList);
        void Validate(IList<Record> recordList, Action<IList<ValidationStatus>> setValidationFunc, CancellationTokenSource cancelToken);
    }
}
