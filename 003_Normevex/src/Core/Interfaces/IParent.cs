/*
 * Exposes a single read-only ChildId Guid.
 */
using System;

namespace Normevex.Core.Interfaces {
    public interface IParent {
        Guid ChildId { get; }
    }
}
