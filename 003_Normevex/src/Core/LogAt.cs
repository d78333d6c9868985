/*
 * Numbered from Debug at 0 through Error at 3, with None last at 4.
 */
namespace Normevex.Core
{
    public enum LogAt
    {
        Debug,
        Info,
        Warning,
        Error,
        None,
    }
}
