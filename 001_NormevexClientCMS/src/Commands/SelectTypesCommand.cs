using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.ViewModels;
using System;
using Normevex.Client.ViewModels;

namespace Normevex.Client.CMS.Commands
{
    /// <summary>
    /// Display Command for setting types options for text preferences
    /// </summary>
    class SelectTypesCommand : Core.Interfaces.IClientService
    {
        /// <summary>
        /// No dependencies; the command works only on the parameter it is given.
        /// </summary>
        public SelectTypesCommand()
        {
        }

        /// <summary>
        /// Registers the handler with the application so the SelectTypes command routes here.
        /// </summary>
        public void Start()
        {
            // Select Types Command
            UI.AddApplicationCommandBinding(DisplayCommands.SelectTypes, ExecuteSelectTypes);
        }

        /// <summary>
        /// Executes the select types command.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="parameter">The parameter.</param>
        private void ExecuteSelectTypes(Guid id, object parameter)
        {
            // Any other parameter type, or null, is ignored without showing the dialog.
            var svm = parameter as ControlPreferenceViewModel;

            if (svm.IsNotNull())
            {
                // Shown topmost so the selector stays above the preference window that raised it.
                Normevex.Core.Client.UI.ShowDialog<Normevex.Core.Interfaces.ITypeSelector>(svm, topmost: true);
            }
        }
    }
}
