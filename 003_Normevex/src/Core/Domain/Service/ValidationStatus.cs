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
    }
}
