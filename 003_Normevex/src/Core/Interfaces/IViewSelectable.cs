namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// An item that names the view (data template) that shows it; an empty name selects the
    /// template by type.
    /// </summary>
    public interface IViewSelectable
    {
        string ViewName { get; }
    }
}
