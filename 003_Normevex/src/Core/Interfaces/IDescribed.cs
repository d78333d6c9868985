namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A record with a free-text description.
    /// </summary>
    public interface IDescribed
    {
        string Description { get; set; }
    }
}
