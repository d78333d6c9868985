/*
 * Event payload with a settable Cancel flag for handlers.
 */
namespace Normevex.Core.Interfaces
{
    public interface ICustomEvent
    {
        bool Cancel { get; set; }
    }
}
