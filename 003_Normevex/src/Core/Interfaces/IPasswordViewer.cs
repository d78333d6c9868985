namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Dialog that asks the user for a password; UI.ShowDialog and UI.CloseDialog find its window
    /// by this type.
    /// </summary>
    public interface IPasswordViewer
    {
    }
}
