/*
 * Nine modes numbered 0 to 8 by position, so append new members last.
 */
namespace Normevex.Core.Client.Helpers
{
    public enum VisConverter
    {
        Bool,
        AnyString,
        AnyItems,
        EnumMask,
        StringCompare,
        Compare,
        NotNull,
        GreaterThan,
        LessOrEqual,
    }
}
