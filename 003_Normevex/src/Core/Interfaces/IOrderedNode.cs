/*
 * Extends Identity with a settable integer SortOrder and a read-only sequence of Record inputs.
 */
using System.Collections.Generic;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IOrderedNode : Identity
    {
        int SortOrder { get; set; }
        IEnumerable<Record> Inputs { get; }
    }
}
