/*
 * Declares a folder with a settable path, the ready drive, and events carrying sender and
 * DriveInfo on drive insertion and removal.
 */
using System;
using System.Management;
using System.IO;
using System.ServiceModel;
using Normevex.Core.Service;

namespace Normevex.Core.Interfaces
{
    public interface IDriveFolder
    {
        String Type { get; }
        string FolderPath { set; get; }
        DriveInfo ReadyDrive { get; }
        event Action<object, DriveInfo> ReadyDriveInserted;
        event Action<object, DriveInfo> ReadyDriveRemoved;
    }
}
