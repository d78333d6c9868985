/*
 * Binds a routed application command to a save flow that lets the user pick a folder or a file and
 * hands that path to a list of ISaveCommand exporters. Start must be called to register the
 * binding. After that the command is enabled when at least one exporter can execute the parameter.
 * In file mode only exporters that can execute supply dialog filters, and the chosen file's
 * extension decides which exporters run. In folder mode every exporter receives the folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;
using Setpoint.Core;
using Microsoft.Win32;

namespace Normevex.Client.CMS.Commands
{
    public class SaveCommand : IClientService
    {
        /// <summary>
        /// Chooses how an existing target file is handled in the save dialog; Ignore adds no
        /// handler and asks for no overwrite prompt.
        /// </summary>
        public enum FileExistsBehaviors
        {
            PromptOverwrite,
            PromptAppend,
            Ignore
        }

        protected readonly List<ISaveCommand> Export;
        private readonly RoutedUICommand applicationCommand;
        private readonly string description;
        private readonly FileExistsBehaviors fileExistsBehavior;
        private readonly bool saveInFolder;

        public SaveCommand(RoutedUICommand applicationCommand, List<ISaveCommand> export,
                           string description, FileExistsBehaviors fileExistsBehavior = FileExistsBehaviors.PromptOverwrite, bool saveInFolder = false)
        {
            Export = export;
            this.applicationCommand = applicationCommand;
            this.description = description;
            this.fileExistsBehavior = fileExistsBehavior;
            this.saveInFolder = saveInFolder;
        }

        protected virtual void SaveData(Guid id, object parameter)
        {
            if (saveInFolder)
            {
                // An empty or cancelled folder choice runs no exporter.
                string folderName = UI.ShowFolderDialog(@"C:\", Strings.CreateCMSSDDatabase);
                if (!string.IsNullOrEmpty(folderName))
                {
                    foreach (var command in Export)
                    {
                        command.Execute(folderName);
                    }
                }
            }
            else
            {
                var exportFormats = GetExportFormats(parameter);

                // Stays null unless PromptAppend is chosen, so the dialog gets no validation
                // handler in the other modes.
                CancelEventHandler canSave = null;

                if (fileExistsBehavior == FileExistsBehaviors.PromptAppend)
                {
                    canSave = (source, args) =>
                              {
                                  var fileDialog = source as SaveFileDialog;
                                  if (fileDialog == null)
                                  {
                                      return;
                                  }
                                  if (File.Exists(fileDialog.FileName))
                                  {
                                      // Starts at No, so unless the user answers Yes the dialog's
                                      // accept is cancelled and the dialog stays open.
                                      var result = MessageBoxResult.No;
                                      UI.BeginBusy();
                                      UI.Update(() => result = UI.MessageBox.Show(UI.MainControl as Window,
                                                                                  string.Format(
                                                                                      Strings.FileAppendWarning,
                                                                                      fileDialog.FileName),
                                                                                  MessageBoxButton.YesNo,
                                                                                  MessageBoxImage.Warning,
                                                                                  description));
                                      UI.NotBusy();
                                      args.Cancel = (result == MessageBoxResult.No);
                                  }
                              };
                }

                // The overwrite flag is true only for PromptOverwrite; the filter string lists
                // only exporters that can execute the current parameter.
                var saveFilename = UI.ShowSaveDialog(description, exportFormats,
                                                     fileExistsBehavior == FileExistsBehaviors.PromptOverwrite, "",
                                                     canSave);
                if (!string.IsNullOrEmpty(saveFilename))
                {
                    // The dot is dropped so the value compares with Extension, e.g. report.csv
                    // gives csv; the match is exact and every exporter with that extension runs.
                    var extension = Path.GetExtension(saveFilename).Substring(1);
                    foreach (var command in Export)
                    {
                        if (command.Extension == extension)
                        {
                            command.Execute(saveFilename);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a dialog filter string with one description and pattern pair per exporter that
        /// can execute, joined with a bar: csv and docx exporters give "&lt;csv description&gt;
        /// (*.csv)|*.csv|&lt;docx description&gt; (*.docx)|*.docx". With no exporter able to
        /// execute, the result is empty.
        /// </summary>
        private string GetExportFormats(object parameter)
        {
            var exportFormats = string.Empty;
            foreach (var command in Export)
            {
                if (command.CanExecute(parameter))
                {
                    if (!string.IsNullOrEmpty(exportFormats))
                    {
                        exportFormats += @"|";
                    }

                    var fileExtension = command.Extension;
                    // Only cms, cmsdb, csv and docx have their own descriptions; any other
                    // extension uses the unknown description but still gets its own pattern.
                    var fileDescription = fileExtension == @"cms" ? Strings.cms_fileDescription : fileExtension == @"cmsdb" ? Strings.cmsdb_fileDescription : fileExtension == @"csv" ? Strings.csv_fileDescription : fileExtension == @"docx" ? Strings.docx_fileDescription : Strings.unknown_fileDescription;
                    var fileFilter = @"(*." + fileExtension + @")|*." + fileExtension;
                    exportFormats += fileDescription + @" " + fileFilter;
                }
            }
            return exportFormats;
        }
        
        /// <summary>
        /// Stops at the first exporter that can execute; an empty Export list leaves the command
        /// disabled.
        /// </summary>
        private void CanSave(Guid id, object parameter, CanExecuteRoutedEventArgs args)
        {
            var enabled = false;
            foreach (var command in Export)
            {
                if (command.CanExecute(parameter))
                {
                    enabled = true;
                    break;
                }
            }
            args.CanExecute = enabled;
        }
        
        public void Start()
        {
            UI.AddApplicationCommandBinding(applicationCommand, SaveData, CanSave);
        }
    }
}
