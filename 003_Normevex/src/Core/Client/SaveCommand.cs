/*
 * An ICommand that writes every record from Store to a file. Execute runs the save under UI.Busy
 * and prompts for a path when asked to "SaveAs" or when no file name is set yet. It can replace a
 * timestamp suffix in the chosen name. Records are kept once per Id, serialized through a MetFile
 * of FileType, and the store is marked clean. The resulting path is kept so later plain saves
 * reuse it.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;

namespace Normevex.Core.Client
{
    public class SaveCommand : ICommand
    {
        public const char FileNameSeparator = '_';
        public const string DefaultFileExtension = ".set";

        public string SaveAsTitle { get; set; }

        public string FileName { get; set; }

        public string FileExtension { get; set; }

        public bool UseFileNameDateTime { get; set; }

        /// <summary>
        /// The last path written; FileNameUI passes it through AppendBefore("- ") and returns an
        /// empty string before the first save.
        /// </summary>
        private string fullFileName = string.Empty;
        public string FileNameUI
        {
            get
            {
                string returnFileName = string.Empty;
                string.IsNullOrEmpty(fullFileName).Not().If(() =>
                {
                    returnFileName = fullFileName.AppendBefore("- ");
                });

                return returnFileName;
            }
        }

        public IStore Store { get; set; }

        public MetFileType FileType { get; set; }

        public SaveCommand()
        {
            FileExtension = DefaultFileExtension;
            FileType = MetFileType.Any;
        }

        public void ExecuteSave(string saveType)
        {
            UI.Busy(() => SaveFile(saveType));
        }

        private void SaveFile(string saveType)
        {
            string fileToSave = FileName;
            // A cancelled dialog or empty name ends the save with nothing written.
            if (saveType == "SaveAs" || string.IsNullOrEmpty(fileToSave))
            {
                fileToSave = UI.ShowSaveDialog(SaveAsTitle, "SaveFileFormat");
            }

            if (string.IsNullOrEmpty(fileToSave))
            {
                return;
            }

            UI.Busy(true);
            try
            {
                // This is a substring test, not a suffix test. A path that does not contain
                // FileExtension anywhere writes nothing and shows no notification.
                if (fileToSave.Contains(FileExtension))
                {
                    string fileName = fileToSave;
                    if (UseFileNameDateTime)
                    {
                        string fileNameNoExt = System.IO.Path.GetFileNameWithoutExtension(fileToSave);
                        // A name with '_' and at least five dots is taken to carry an earlier
                        // stamp, and everything from the last '_' is cut off. The stamp format has
                        // exactly five dots, so "plan_1.2.3.4.5.6" becomes "plan_<new stamp>.set"
                        // and stamps do not pile up.
                        string name = fileNameNoExt.Contains(FileNameSeparator) && fileNameNoExt.Count(c => (c == '.')) >= 5 ? fileNameNoExt.Substring(0, fileNameNoExt.LastIndexOf(FileNameSeparator)) : fileNameNoExt;

                        fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileToSave), name) + FileNameSeparator + DateTime.Now.ToString("yyyy.M.d.H.m.s") + FileExtension;
                    }

                    fullFileName = fileName;
                    // FileName is updated on the UI dispatcher so that a later plain Save reuses
                    // the stamped name.
                    UI.Update(() => FileName = fullFileName, priority: DispatcherPriority.Normal);

                    Log.It(LogAt.Debug, "File Save", () =>
                        {
                            IDictionary<Guid, Record> data = new Dictionary<Guid, Record>();
                            var retrievedData = Store.Retrieve().ToObjects();
                            foreach (var record in retrievedData)
                            {
                                // When Ids repeat, the first record retrieved is kept and later
                                // ones are dropped.
                                if (!data.ContainsKey(record.Id))
                                {
                                    data[record.Id] = record;
                                }
                            }

                            var list = data.Values.ToList();
                            using (var fileStream = System.IO.File.Create(fileName))
                            {
                                MetFile writer = new MetFile(FileType);
                                writer.ToStream(fileStream, list.ToStream(), false);
                            }

                            // The dirty flag is cleared only after the file stream has been
                            // written and closed.
                            Store.IsDirty = false;
                            UI.Notifier.Notify = "Configuration Saved";
                        });
                }
            }
            catch (Exception ex)
            {
                // On failure the busy state is ended here explicitly, along with the log entry and
                // the "Save Failed" notice.
                ex.Log("Saving file '" + fileToSave + "' failed");
                UI.Notifier.Notify = "Save Failed";
                UI.NotBusy();
            }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // A parameter that is not a string becomes null, which is treated as a plain save.
            ExecuteSave(parameter as string);
        }
    }
}
