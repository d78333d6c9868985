/*
 * Binds a routed command the way SaveCommand does, but on execute it shows no dialog: every export
 * command runs with a null target, and then the CMS audit-to-Excel command is raised.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Normevex.Core.Client;
using Setpoint.Core;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.Commands
{
    public class SaveAuditDataCommand : SaveCommand
    {
        public SaveAuditDataCommand(RoutedUICommand applicationCommand, List<ISaveCommand> export,
            string description, bool saveInFolder = false)
            : base(applicationCommand, export, description, FileExistsBehaviors.PromptOverwrite, saveInFolder)
        {
        }

        protected override void SaveData(Guid id, object parameter)
        {
            foreach (var command in Export)
            {
                command.Execute(null);
            }

            // This is raised only after all exports have run.
            UI.RaiseCommandHandlers(CmsCommands.SaveAuditDataToExcel, null);
        }
    }
    
}
