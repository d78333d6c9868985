namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Dialog that shows the progress of a long task; UI.ShowDialog and UI.CloseDialog find its
    /// window by this type.
    /// </summary>
    public interface IProgressViewer
    {
    }
}
