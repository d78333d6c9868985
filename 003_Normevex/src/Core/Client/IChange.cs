/*
 * Implementers get a parameterless Changed call that carries no detail of the change.
 */
namespace Normevex.Core.Client
{
    public interface IChange
    {
        void Changed();
    }
}
