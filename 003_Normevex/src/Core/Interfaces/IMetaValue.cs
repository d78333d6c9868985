/*
 * Declares a single read-write string Name property for implementers to expose.
 */
namespace Normevex.Core.Interfaces
{
    public interface IMetaValue
    {
        string Name { get; set; }
    }
}
