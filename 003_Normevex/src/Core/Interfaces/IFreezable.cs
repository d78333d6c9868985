/*
 * Declares a single parameterless Freeze method.
 */
namespace Normevex.Core.Interfaces
{
    public interface IFreezable
    {
        void Freeze();
    }
}
