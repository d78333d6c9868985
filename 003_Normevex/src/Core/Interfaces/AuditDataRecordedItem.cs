/*
 * Carries one tag's recorded values with its Id, name and a good-data flag; no logic.
 */
namespace Normevex.Core.Interfaces
{
    using System;
    using System.Collections.Generic;

    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;

    public class AuditDataRecordedItem
    {
        public Guid Id { get; set; }

        public string TagName { get; set; }

        public IList<Data> Values { get; set; }

        public bool IsDataGood { get; set; }
    }
}
