using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core.Extensions;

namespace Normevex.Core.Updates
{
    /// <summary>
    /// Looks at the drives every few seconds and raises an event for each ready removable drive
    /// that appears or disappears.
    /// </summary>
    public class RemovableDriveDetector : IRemovableDriveDetector, IDisposable
    {
        private const int PollMilliseconds = 2000;
        private readonly object sync = new object();
        private readonly Timer timer;
        private List<string> knownDrives;
        private DriveInfo insertedReadyRemovableDrive;

        public event ReadyRemovableDriveInsertedEventHandler ReadyRemovableDriveInserted;

        public event ReadyRemovableDriveRemovedEventHandler ReadyRemovableDriveRemoved;

        public RemovableDriveDetector()
        {
            var ready = GetReadyRemovableDrives();
            knownDrives = ready.Select(d => d.Name).ToList();
            insertedReadyRemovableDrive = ready.FirstOrDefault();
            timer = new Timer(_ => Check(), null, PollMilliseconds, PollMilliseconds);
        }

        public DriveInfo InsertedReadyRemovableDrive
        {
            get { return insertedReadyRemovableDrive; }
        }

        public IList<DriveInfo> GetReadyRemovableDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady).ToList();
        }

        private void Check()
        {
            List<DriveInfo> inserted;
            List<DriveInfo> removed;
            lock (sync)
            {
                var ready = GetReadyRemovableDrives();
                var names = ready.Select(d => d.Name).ToList();
                inserted = ready.Where(d => !knownDrives.Contains(d.Name)).ToList();
                removed = knownDrives.Except(names).Select(n => new DriveInfo(n)).ToList();
                knownDrives = names;

                if (inserted.Any())
                {
                    insertedReadyRemovableDrive = inserted.Last();
                }
                else if (insertedReadyRemovableDrive.IsNotNull() && !names.Contains(insertedReadyRemovableDrive.Name))
                {
                    insertedReadyRemovableDrive = ready.FirstOrDefault();
                }
            }

            foreach (var drive in removed)
            {
                Raise(() => ReadyRemovableDriveRemoved?.Invoke(this, drive), "removed");
            }

            foreach (var drive in inserted)
            {
                Raise(() => ReadyRemovableDriveInserted?.Invoke(this, drive), "inserted");
            }
        }

        private static void Raise(Action raise, string what)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                ex.Log("Removable drive " + what + " handler failed");
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
