/*
 * Presents a folder on a fixed drive as an IDriveFolder: the drive type is set once at
 * construction, FolderPath is assigned later, and ReadyDrive builds a DriveInfo from the root of
 * that path on each read.
 */
using System;
using System.IO;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service.Adapter.File
{
    public class FixedDrive : IDriveFolder
    {  
        public string FolderPath { get; set; } = string.Empty;

        public FixedDrive(string uniqueDriveType)
        {
            Type = uniqueDriveType;
        }

        public string Type { get; }

        public DriveInfo ReadyDrive
        {
            get
            {
                DriveInfo drive = null;
                // Returns null when FolderPath is empty or when building the DriveInfo throws; the
                // exception is logged, not rethrown.
                try
                {
                    if (FolderPath.IsNotNullOrEmpty())
                    {
                        drive = new DriveInfo(Path.GetPathRoot(FolderPath));
                    }                   
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to get drive info");
                }

                return drive;
            }
        }

#pragma warning disable 067

        public event Action<object, DriveInfo> ReadyDriveInserted;

        public event Action<object, DriveInfo> ReadyDriveRemoved;
#pragma warning restore 067
    }
}
