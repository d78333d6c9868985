/*
 * Lets a node return its parent as another INavigable and expose an untyped, read-only relative
 * id.
 */
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface INavigable
    {
        INavigable GetParentNode();
        object RelativeId { get; }
    }
}
