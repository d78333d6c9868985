/*
 * Shows a standard WPF message box with the given text, caption and buttons, and returns the
 * user's choice.
 */
namespace Normevex.Client.CMS.Services
{
    using System.Windows;

    internal class AlertUser : IAlertUser
    {
        public MessageBoxResult ShowMessage( string message, string caption, MessageBoxButton button )
        {
            return MessageBox.Show( message, caption, button );
        }
    }
}
