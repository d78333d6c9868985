namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Dialog that selects the types to show; UI.ShowDialog finds its window by this type.
    /// </summary>
    public interface ITypeSelector
    {
    }
}
