/*
 * Declares a settable parent Guid for an item.
 */
using System;


namespace Normevex.Core.Interfaces
{
    public interface IChild2
    {
        Guid ParentId { get; set; }
    }
}
