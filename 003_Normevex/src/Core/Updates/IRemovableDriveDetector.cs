using System.Collections.Generic;
using System.IO;

namespace Normevex.Core.Updates
{
    public delegate void ReadyRemovableDriveInsertedEventHandler(object sender, DriveInfo readyRemovableDrive);

    public delegate void ReadyRemovableDriveRemovedEventHandler(object sender, DriveInfo readyRemovableDrive);

    /// <summary>
    /// Reports removable drives (SD cards, USB sticks) as they become ready or go away.
    /// </summary>
    public interface IRemovableDriveDetector
    {
        event ReadyRemovableDriveInsertedEventHandler ReadyRemovableDriveInserted;

        event ReadyRemovableDriveRemovedEventHandler ReadyRemovableDriveRemoved;

        /// <summary>
        /// The last ready removable drive inserted; null when none is present.
        /// </summary>
        DriveInfo InsertedReadyRemovableDrive { get; }

        IList<DriveInfo> GetReadyRemovableDrives();
    }
}
