using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.IO;
using System.Windows.Input;

namespace Normevex.Client.ViewModels
{
    /// <summary>
    /// A view-model for a remote proxy dialog.
    /// </summary>
    /// <seealso cref="Normevex.Core.Client.ViewModel" />
    public class RemoteDataViewModel : Normevex.Core.Client.ViewModel
    {
        /// <summary>
        /// Remote Connector.
        /// </summary>
        protected IRemoteConnector remoteConnector;
        /// <summary>
        /// Gets or sets the copy files command.
        /// </summary>
        /// <value>
        /// The copy files command.
        /// </value>
        public ICommand CopyFilesCommand { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteDataViewModel"/> class.
        /// </summary>
        /// <param name="remoteConnector">The remote connector used for establishing remote proxies for copy folders/files.</param>
        public RemoteDataViewModel(IRemoteConnector remoteConnector)
        {
            NameId = "RemoteAdmin";
            this.remoteConnector = remoteConnector;
            CopyFilesCommand = new DelegateCommand<object>((d) => { return true; }, ExecuteCopyRemoteFiles);
        }

        /// <summary>
        /// Loads all records.
        /// </summary>
        protected override void LoadData()
        {
        }

        /// <summary>
        /// Clears all records.
        /// </summary>
        protected override void ClearData()
        {
        }

        /// <summary>
        /// Executes the copy remote files.
        /// </summary>
        /// <param name="notUsed">The not used.</param>
        protected void ExecuteCopyRemoteFiles(object notUsed)
        {
            try
            {
                if (remoteConnector.DataProxy.IsNotNull())
                {
                    Log.AtInfo($"Copying remote files from: {this.remoteConnector.DataProxy.DatabaseName}");
                    // Only the chosen file's directory is used as the copy destination; the file
                    // name is discarded.
                    String d = Core.Client.UI.ShowSaveDialog("Remote Folder location", "Any File (*.*) |*.*", true);
                    if (d.IsNotNullOrEmpty())
                    {
                        String copy_path = Path.GetDirectoryName(d);
                        IRemoteAdministration admin = this.remoteConnector.AdminProxy;
                        RemoteDatabaseResponse proxy_info = admin.GetRemoteFiles();
                        // Builds an administrative-share path, e.g. machine "srv", drive "D" and
                        // path "cms" give "\\srv\D$\cms".
                        String remote_path = Path.Combine("\\\\" + proxy_info.MachineName + "\\" + proxy_info.DriveLetter + "$", proxy_info.StoragePath);
                        foreach (String item in proxy_info.Folders)
                        {
                            String current_path = Path.Combine(remote_path, item);
                            Log.AtInfo($"Getting remote files from: {current_path}");
                            var files = Directory.EnumerateFiles(current_path, "*.*", SearchOption.AllDirectories);
                            String local = String.Empty;
                            foreach (var f in files)
                            {
                                // Keeps each file's path relative to the storage root, so the
                                // folder layout is reproduced under the local directory.
                                local = Path.Combine(copy_path, f.Substring(remote_path.Length + 1));
                                Log.AtInfo($"Copying {f} to {local}");
                                var local_folder = Path.GetDirectoryName(local);
                                if (!Directory.Exists(local_folder))
                                {
                                    Directory.CreateDirectory(local_folder);
                                }
                                // Copy replaces a target that already exists; any other failure
                                // reaches the catch below, which ends the whole copy.
                                File.Copy(f, local, true);
                            }
                        }
                    }
                    else Log.AtInfo($"No path was specified for remote files");
                }
                else Log.AtError($"Remote connection has not been established");

            }
            catch(Exception ex)
            {
                // Any failure, including access to the share, is logged and the rest of the copy
                // is skipped.
                ex.Log("Failed to copy remote files.");
            }


        }

    }
}
