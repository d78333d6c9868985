/*
 * Offers one command that copies files from storage folders on a remote machine into a local
 * directory the user picks. LoadData and ClearData do nothing. The copy needs an established data
 * proxy, then asks the admin proxy for the machine, drive, storage path and folder names. It
 * builds an administrative-share path from them and mirrors every file under each folder, keeping
 * relative paths.
 */
using Normevex.Core.Client;
using Normevex.Core.Interfaces;
using System;
using Normevex.Core.Extensions;
using System.IO;
using System.Windows.Input;
using Normevex.Core;

namespace Normevex.Client.CMS.ViewModels
{
    public class RemoteDataViewModel : ViewModel
    {
        private readonly IRemoteConnector remoteConnector;

        public ICommand CopyFilesCommand { get; set; }

        public RemoteDataViewModel(IRemoteConnector remoteConnector)
        {
            NameId = "RemoteAdmin";
            this.remoteConnector = remoteConnector;

            CopyFilesCommand = new ParameterlessDelegateCommand(ExecuteCopyRemoteFiles);
        }

        protected override void LoadData()
        {
            
        }

        protected override void ClearData()
        {
        }

        private void ExecuteCopyRemoteFiles()
        {
            try
            {
                if (remoteConnector.DataProxy != null)
                {
                    Log.AtInfo("Copying remote files from: " + remoteConnector.DataProxy.DatabaseName);

                    var initialDir = UI.ShowSaveDialog("Remote Folder location", "Any File (*.*) |*.*");
                    if (initialDir.IsNotNullOrEmpty())
                    {
                        var localFilePath = Path.GetDirectoryName(initialDir);

                        var adminProxy = remoteConnector.AdminProxy;

                        var filePathObj = adminProxy.GetRemoteFiles();

                        // With machine M, drive D and storage path Data, remotePath becomes
                        // \\M\D$\Data.
                        var remotePath = Path.Combine(@"\\" + filePathObj.MachineName + @"\" + filePathObj.DriveLetter + @"$", filePathObj.StoragePath);
                        //Add the folders to the end
                        foreach (var folder in filePathObj.Folders)
                        {
                            var fullPath = Path.Combine(remotePath, folder);
                            Log.AtInfo("Getting remote files from: " + fullPath);

                            // Recurses into subfolders, so nested files are copied too.
                            var remoteFiles = Directory.EnumerateFiles(fullPath, "*.*", SearchOption.AllDirectories);
                            var newFile = string.Empty;
                            foreach (var currentFile in remoteFiles)
                            {
                                // Strips remotePath and its separator, not fullPath, so the folder
                                // name stays: \\M\D$\Data\Logs\a.txt becomes C:\Backup\Logs\a.txt.
                                newFile = Path.Combine(localFilePath, currentFile.Substring(remotePath.Length + 1));
                                Log.AtInfo("Copying " + currentFile + " to " + newFile);
                                var dirPath = Path.GetDirectoryName(newFile);
                                // Creates any missing nested directories before the copy, since
                                // File.Copy does not create them.
                                if (!Directory.Exists(dirPath))
                                {
                                    Directory.CreateDirectory(dirPath);
                                }
                                // File.Copy replaces a target that already exists; any other
                                // failure reaches the catch below, which ends the whole copy,
                                // leaving files copied so far in place.
                                File.Copy(currentFile, newFile, true);
                            }
                        }
                    }
                    else
                    {
                        Log.AtInfo("No path was specified for remote files");
                    }
                }
                else
                {
                    Log.AtError("Remote connection has not been established");
                }
            }
            catch (Exception e)
            {
                // Every failure, including a missing share or folder, is only logged; nothing is
                // rethrown to the command.
                e.Log("Failed to copy remote files.");
            }
        }
    }
}
