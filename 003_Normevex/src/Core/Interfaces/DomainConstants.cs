/*
 * Holds one compile-time constant, 1000, which the compiler inlines into each caller.
 */
namespace Normevex.Core.Interfaces
{
    public static class DomainConstants
    {
        public const int MaximumQueryEventCount = 1000;
    }
}
