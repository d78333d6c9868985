namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Dialog that edits the help text; UI.ShowDialog finds its window by this type.
    /// </summary>
    public interface IHelpEditor
    {
    }
}
