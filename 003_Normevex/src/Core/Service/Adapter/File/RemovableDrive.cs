/*
 * Wraps a RemovableDriveDetector as an IDriveFolder. It subscribes to the detector's ready-drive
 * inserted and removed events and re-raises each one through its own ReadyDriveInserted or
 * ReadyDriveRemoved event, passing the sender and the drive unchanged. FolderPath and ReadyDrive
 * are read from the detector's current inserted drive at each call, so their values follow drives
 * as they come and go. With a null detector, neither event ever fires, FolderPath is empty and
 * ReadyDrive is null.
 */
using System;

using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Updates;
using System.IO;

namespace Normevex.Core.Service.Adapter.File
{
	public class RemovableDrive : IDriveFolder
	{
		private RemovableDriveDetector driveDetector = null;
		private string typeId = string.Empty;

		/// <summary>
		/// A null detector is accepted: no handlers are attached, and the properties below fall
		/// back to empty or null.
		/// </summary>
		public RemovableDrive(RemovableDriveDetector removableDriveDetector, string uniqueDriveId )
		{
			driveDetector = removableDriveDetector;
			if (driveDetector.IsNotNull())
			{
				driveDetector.ReadyRemovableDriveInserted += new ReadyRemovableDriveInsertedEventHandler(driveDetector_ReadyRemovableDriveInserted);
				driveDetector.ReadyRemovableDriveRemoved += new ReadyRemovableDriveRemovedEventHandler(driveDetector_ReadyRemovableDriveRemoved);
			}
			this.typeId = uniqueDriveId;
		}

        private void driveDetector_ReadyRemovableDriveRemoved(object sender, System.IO.DriveInfo readyRemovableDrive)
        {
            // An exception thrown by a subscriber is logged here, so it does not propagate back
            // into the detector that raised the event.
            try
            {
                if (this.ReadyDriveRemoved.IsNotNull())
                {
                    this.ReadyDriveRemoved(sender, readyRemovableDrive);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to handle drive removed");
            }
        }

		private void driveDetector_ReadyRemovableDriveInserted(object sender, System.IO.DriveInfo readyRemovableDrive)
		{
            try
            {
                // The log line records whether anyone is subscribed, which shows whether an insert
                // was dropped for lack of listeners.
                Log.AtInfo("Removable Drive inserted..." + this.ReadyDriveInserted.IsNotNull());

                if (this.ReadyDriveInserted.IsNotNull())
                {
                    this.ReadyDriveInserted(sender, readyRemovableDrive);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to handle drive insert");
            }
			
		}

		public string Type
		{
			get { return typeId; }
		}

		public string FolderPath
		{
			// Returns the DriveInfo.Name of the inserted drive, which is its root directory (for
			// example "E:\"), or an empty string when there is no detector or no ready drive. The
			// setter discards any assigned value.
			get
			{
				string drivePath = string.Empty;
				if (driveDetector.IsNotNull() && driveDetector.InsertedReadyRemovableDrive.IsNotNull())
				{
					drivePath = driveDetector.InsertedReadyRemovableDrive.Name;
				}
				return drivePath;
			}
			set { }
		}

		public DriveInfo ReadyDrive
		{
			get
			{
				// Null both when there is no detector and when the detector reports no inserted
				// drive.
				return (driveDetector.IsNotNull() == false) ? null : driveDetector.InsertedReadyRemovableDrive;
			}
		}

		/// <summary>
		/// Fired when archive drive is inserted
		/// </summary>
		public event Action<object, DriveInfo> ReadyDriveInserted;

		/// <summary>
		/// Fired when archive drive is removed
		/// </summary>
		public event Action<object, DriveInfo> ReadyDriveRemoved;
	}
}
