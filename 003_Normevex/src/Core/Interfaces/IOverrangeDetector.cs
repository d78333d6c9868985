/*
 * Reports through one read-only flag whether the implementer is overwriting.
 */
namespace Normevex.Core.Interfaces
{
    public interface IOverrangeDetector
    {
        bool IsOverwriting { get; }
    }
}
