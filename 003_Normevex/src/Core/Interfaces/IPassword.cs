/*
 * Holds a settable system password string together with a settable Cancel flag.
 */
namespace Normevex.Core.Interfaces
{
    public interface IPassword
    {
        bool Cancel { get; set; }
        string SystemPassword { get; set; }
    }
}
