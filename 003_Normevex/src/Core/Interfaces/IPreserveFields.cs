/*
 * A navigable node with a read-only ParentId Guid that receives an old and a new Record list
 * through PreserveFields.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IPreserveFields : INavigable
    {
        Guid ParentId { get; }
        void PreserveFields(List<Record> old_records, List<Record> new_records);
    }
}
