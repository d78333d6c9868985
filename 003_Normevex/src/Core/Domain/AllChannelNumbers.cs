/*
 * Names count from one while values count from zero: One is 0 and Six is 5.
 */
using Normevex.Core.Model;
using Normevex.Core.Collection;

namespace Normevex.Core.Domain
{
    public enum AllChannelNumbers
    {
        One = 0,
        Two = 1,
        Three = 2,
        Four = 3,
        Five = 4,
        Six = 5,
    }
}
