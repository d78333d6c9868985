/*
 * Binds the BrowseFolder application command to a handler that shows a folder dialog and passes
 * the chosen path to a callback given at construction. If the command parameter is an
 * AdapterDatabase, its DatabaseName seeds the dialog. Nothing is bound until Start is called.
 */
using System;
using System.Windows;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Collector.Service.Helpers
{
    /// <summary>
    /// Command to browse for a folder
    /// </summary>
    public class BrowseFolderCommand : IClientService
    {
        /// <summary>
        /// Called with the original command parameter and the chosen path.
        /// </summary>
        private readonly Action<object, string> set_action;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="set_action"></param>
        public BrowseFolderCommand(Action<object, string> set_action)
        {
            this.set_action = set_action;
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        public void Start()
        {
            UI.AddApplicationCommandBinding(NormevexCommands.BrowseFolder, OnBrowseFolder, null);
        }

        /// <summary>
        /// is called when the BrowseFolder command is executed.
        /// </summary>
        private void OnBrowseFolder(Guid id, object parameter)
        {
            try
            {
                var defaultFolder = string.Empty;
                var adapterDatabase = parameter as AdapterDatabase;
                // For a null parameter or any other type, the dialog opens with an empty default.
                if (adapterDatabase.IsNotNull())
                {
                    defaultFolder = adapterDatabase.DatabaseName;
                }

                var selectedPath = UI.ShowFolderDialog(defaultFolder);
                // A null or empty result leaves the parameter untouched, and the callback is not
                // called.
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    set_action(parameter, selectedPath);
                }
            }
            catch (Exception ex)
            {
                // Failures, including those thrown by the callback, are logged and not rethrown.
                ex.Log("Failed to browse for folder");
            }
        }
    }
}
