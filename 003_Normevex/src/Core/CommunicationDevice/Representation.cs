/*
 * Backed by int: List is 0, Binary is 1 and Error is 2, by position.
 */
using Normevex.Core.Extensions;

namespace Normevex.Core.CommunicationDevice
{
    public enum Representation : int
    {
        List,
        Binary,
        Error,
    }
}
