/*
 * Declares two user-facing hooks: a WPF message box returning the user's choice, and a warning
 * message.
 */
namespace Normevex.Client.CMS.Services
{
    public interface IAlertUser
    {
        System.Windows.MessageBoxResult ShowMessage(string message, string caption, System.Windows.MessageBoxButton button);
    }

    public interface IShowMessage
    {
        void RaiseWarning(string message);
    }
}
