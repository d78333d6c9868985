namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Dialog that shows a notice (terms, changes made) for the user to confirm; UI.ShowDialog,
    /// UI.GetWindow and UI.CloseDialog find its window by this type.
    /// </summary>
    public interface INotificationPrompt
    {
    }
}
