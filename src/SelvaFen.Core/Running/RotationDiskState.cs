using System;
using System.Collections.Generic;
using System.Linq;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Running
{
    /// <summary>
    /// One disk of a rotation destination as seen at a given moment: when it was last backed up,
    /// how many days it has been away and whether that is longer than the rotation allows.
    /// </summary>
    public sealed record RotationDiskState(
        BackupTask Task,
        int Index,
        BackupDestination Destination,
        RotationDisk Disk,
        DateTime? LastBackupUtc,
        // Whole days the disk has been away, as worked out by RotationDiskStates.Away.
        int DaysAway,
        bool Late);

    /// <summary>
    /// Works out, for each rotation destination, how long each of its disks has been away and
    /// whether it is late.
    /// </summary>
    public static class RotationDiskStates
    {
        /// <summary>
        /// How long a disk has been away at <paramref name="nowUtc"/>.
        ///
        /// It is measured from the latest of when the disk was registered, when the rotation was
        /// last reset and when the disk was last backed up, so a disk that has never been seen is
        /// measured from when it joined the rotation. The result is never negative.
        /// </summary>
        public static TimeSpan Away(BackupDestination destination, RotationDisk disk,
            DateTime? lastBackupUtc, DateTime nowUtc)
        {
            var since = disk.RegisteredUtc;

            if (destination.RotationSinceUtc is { } set && set > since)
                since = set;

            if (lastBackupUtc is { } seen && seen > since)
                since = seen;

            var away = nowUtc - since;

            // A reference time later than now gives zero instead of negative days. This happens
            // when a registration or reset is stamped ahead of the clock.
            return away < TimeSpan.Zero ? TimeSpan.Zero : away;
        }

        /// <summary>
        /// Only enabled tasks are looked at here; For itself does not check.
        /// </summary>
        public static List<RotationDiskState> Find(
            IEnumerable<BackupTask> tasks, SelvaFenDatabase database, DateTime nowUtc)
        {
            var history = new HistoryReader(database);

            var states = new List<RotationDiskState>();

            foreach (var task in tasks.Where(t => t.Enabled))
            {
                var destinations = task.ActiveDestinations();

                // The index counts every active destination, rotation or not, so Index is the
                // position in ActiveDestinations.
                for (var i = 0; i < destinations.Count; i++)
                {
                    var destination = destinations[i];
                    if (!destination.Rotation) continue;

                    states.AddRange(For(task, i, destination, history, nowUtc));
                }
            }

            return states;
        }

        /// <summary>
        /// The state of each disk of one rotation destination of <paramref name="task"/>, at
        /// <paramref name="index"/> among its active destinations, whether the task is enabled or not.
        /// </summary>
        internal static List<RotationDiskState> For(BackupTask task, int index, BackupDestination destination,
            HistoryReader history, DateTime nowUtc)
        {
            var states = new List<RotationDiskState>();

            // Clamp here rather than trusting the file.
            var rotationDays = BackupDestination.ClampRotationDays(destination.RotationDays);

            foreach (var disk in destination.Disks)
            {
                // History is keyed per disk, from the destination path and the disk id, so each
                // disk has its own last success.
                var lastBackup = history.GetLastDestinationSuccess(
                    task.Id, RotationDisks.RecordKey(destination.Path, disk.Id));

                var away = Away(destination, disk, lastBackup, nowUtc);

                // DaysAway drops the fraction, but Late compares the full span. With 7 rotation
                // days, a disk away 6.9 days shows 6 and is not late, and at exactly 7 days it is
                // late.
                states.Add(new RotationDiskState(
                    task, index, destination, disk, lastBackup,
                    (int)away.TotalDays, away >= TimeSpan.FromDays(rotationDays)));
            }

            return states;
        }
    }
}
