using System;
using System.Collections.Generic;

namespace Normevex.Core.Model
{
    /// <summary>
    /// Validates records in the background and reports the Ids of records whose errors changed.
    /// </summary>
    public interface IValidationEngine
    {
        event Action<IEnumerable<Guid>> Changes;

        /// <summary>
        /// The number of validations still queued.
        /// </summary>
        int ValidationReferenceCounter { get; }

        void Validate(Record record);
        void Validate(IEnumerable<Record> records);
        void ValidateCrossChecks();
        void ClearPendingValidations();
        void WaitBusy();
        IEnumerable<Advisory> GetAllErrors();
        void SubscribeForChanges();
        void UnsubscribeForChanges();
        void OnPasteApplied();
        void PasteCompleted();
    }
}
