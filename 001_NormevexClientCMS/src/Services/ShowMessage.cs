/*
 * Implements IShowMessage by showing each warning in the client UI's message box with the warning
 * icon.
 */
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.Services
{
    using System.Windows;

    using Core.Client;
    using Core.Interfaces;

    internal class ShowMessage : IShowMessage
    {
        #region Public Methods and Operators

        public void RaiseWarning(string message)
        {
            Core.Client.UI.ShowMessage(message, MessageBoxImage.Warning);
        }

        #endregion
    }
}
