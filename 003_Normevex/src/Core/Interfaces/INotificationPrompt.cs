namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Dialog that shows a notification with continue and cancel options; UI.ShowDialog,
    /// UI.GetWindow and UI.CloseDialog find its window by this type.
    /// </summary>
    public interface INotificationPrompt
    {
    }
}
