/*
 * Registers a handler for the ShowHelpEditor application command that opens the help editor dialog
 * as a topmost window, bound to the HelpKeywordViewModel passed as the command parameter. The
 * binding exists only after Start runs.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core.Client.ViewModels;
using Normevex.Client.ViewModels;

namespace Normevex.Client.CMS.Commands
{
    public class HelpEditorCommand : Core.Interfaces.IClientService
    {
        public HelpEditorCommand()
        {
        }

        public void Start()
        {
            // Show Help Editor Command
            UI.AddApplicationCommandBinding(NormevexCommands.ShowHelpEditor, ExecuteShowHelpEditorCommand);
        }

        private void ExecuteShowHelpEditorCommand(Guid id, object parameter)
        {
            // Any other parameter type gives null here, and the command then does nothing.
            var vm = parameter as HelpKeywordViewModel;

            if (vm.IsNotNull())
            {
                Normevex.Core.Client.UI.ShowDialog<Normevex.Core.Interfaces.IHelpEditor>(vm, topmost: true);
            }
        }

    }
}
