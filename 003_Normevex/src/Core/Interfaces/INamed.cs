namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A record with a name that the user sees and may edit.
    /// </summary>
    public interface INamed
    {
        string Name { get; set; }
    }
}
