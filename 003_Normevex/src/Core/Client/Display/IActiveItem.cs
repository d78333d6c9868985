/*
 * Implementers expose an ActiveItem flag that callers can both read and set.
 */
namespace Normevex.Core.Client.Display
{
    public interface IActiveItem
    {
        bool ActiveItem { get; set; }
    }
}
