namespace Normevex.Core.Model
{
    /// <summary>
    /// A typed identifier that wraps a plain Guid.
    /// </summary>
    public interface IGuid
    {
        System.Guid RawGuid { get; }
    }
}
