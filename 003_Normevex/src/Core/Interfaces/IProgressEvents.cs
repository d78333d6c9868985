/*
 * Raises a Progress event carrying a Guid and a float value.
 */
using System;

namespace Normevex.Core.Interfaces
{
    public interface IProgressEvents
    {
        event Action<Guid, float> Progress;
    }
}
