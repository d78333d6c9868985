/*
 * Declares a call that returns an item's parent Record.
 */
using Normevex.Core.Model;


namespace Normevex.Core.Interfaces
{
    public interface IChild3
    {
        Record GetParent();
    }
}
