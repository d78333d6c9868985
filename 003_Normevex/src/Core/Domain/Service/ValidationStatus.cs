using System;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// One finding of a configuration validator, sent to the clients of the validation service.
    /// </summary>
    [DataContract]
    public class ValidationStatus
    {
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// The record the finding is about.
        /// </summary>
        [DataMember]
        public Guid AssociatedRecordId { get; set; }

        [DataMember]
        public string ComponentName { get; set; }

        [DataMember]
        public string ValidationText { get; set; }

        [DataMember]
        public ValidationResultType ValidationResult { get; set; }

        public bool IsFail => ValidationResult == ValidationResultType.Fail;

        /// <summary>
        /// A failure of the component as a whole, not of one record.
        /// </summary>
        public bool IsComponentFail => IsFail && AssociatedRecordId == Guid.Empty;
    }
}
