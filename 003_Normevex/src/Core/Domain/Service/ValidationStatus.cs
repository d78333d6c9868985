using System;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// One result of a configuration validator: which record and component it concerns, whether
    /// it passed, and the text shown for it.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class ValidationStatus : Record
    {
        private Guid associatedRecordId = Guid.Empty;
        private string componentName = string.Empty;
        private ValidationResultType validationResult;
        private string validationText = string.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ValidationStatus>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid AssociatedRecordId
        {
            get { return associatedRecordId; }
            set { Set(ref associatedRecordId, value, nameof(AssociatedRecordId)); }
        }

        [DataMember]
        [ProtoMember(2)]
        public string ComponentName
        {
            get { return componentName; }
            set { Set(ref componentName, value, nameof(ComponentName)); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public ValidationResultType ValidationResult
        {
            get { return validationResult; }
            set { Set(ref validationResult, value, nameof(ValidationResult)); }
        }

        [IgnoreDataMember]
        [ProtoMember(3)]
        public int ValidationResultId
        {
            get { return (int)validationResult; }
            set { ValidationResult = (ValidationResultType)value; }
        }

        [DataMember]
        [ProtoMember(4)]
        public string ValidationText
        {
            get { return validationText; }
            set { Set(ref validationText, value, nameof(ValidationText)); }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool IsFail
        {
            get { return ValidationResult == ValidationResultType.Fail; }
        }
    }
}
