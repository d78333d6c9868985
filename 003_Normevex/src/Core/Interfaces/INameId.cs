namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// An item identified by a fixed key, such as a translation or template key.
    /// </summary>
    public interface INameId
    {
        string NameId { get; }
    }
}
