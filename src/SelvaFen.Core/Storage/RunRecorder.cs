/*
 * Writes one backup run's history into SQLite. The constructor inserts a runs row with status
 * Running and keeps its id. Event, File and the Catalog methods then add rows to in-memory lists
 * under one lock. Flush writes every pending list in one transaction when their combined size
 * reaches the batch limit, or when FlushNow, Dispose or Finish runs. SourceMeasured writes the
 * measured source size at once and keeps it for the statistics rows. Finish flushes first, then
 * writes per-target results, final totals, statistics and success markers in a second transaction.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Storage;

/// <summary>
/// Records run events, file actions and catalog changes.
/// Live rows are batched to avoid a database write per copied file.
/// </summary>
public sealed class RunRecorder : IDisposable
{
    /// <summary>
    /// Combined count of pending rows across all five lists that triggers a flush. For example,
    /// 1,500 buffered events plus 500 file rows reach it, and the add that makes the total 2,000
    /// writes all of them.
    /// </summary>
    private const int BatchSize = 2000;

    private readonly SelvaFenDatabase _database;
    private readonly BackupTask _task;
    private readonly bool _simulated;
    private readonly bool _verification;
    /// <summary>
    /// Guards every pending list and _sourceMeasure. Each public method that touches them, and
    /// every call to Flush, runs inside this lock, so several threads can share one recorder.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Pending run_events rows. The time is taken when Event is called, not when the batch is
    /// written.
    /// </summary>
    private readonly List<(DateTime Time, EventLevel Level, string Code, string? Path, string? Detail, int? Target)> _events = [];
    private readonly List<(FileAction Action, string RelPath, long Size, string? Hash, bool Verified, int Target)> _files = [];
    /// <summary>
    /// Pending catalog upserts. Flush writes these before verifications and deletions, so a path
    /// that is set and then removed in the same batch ends up deleted.
    /// </summary>
    private readonly List<(string Path, long Size, DateTime MtimeUtc, string? Hash, DateTime? VerifiedUtc, int Target)> _catalogUpserts = [];
    private readonly List<(string RelPath, int Target)> _catalogDeletes = [];
    /// <summary>
    /// Pending verification stamps. They only update catalog rows that already exist, and a path
    /// upserted in the same batch is already present when they run.
    /// </summary>
    private readonly List<(string Path, DateTime VerifiedUtc, int Target)> _catalogVerified = [];

    // the measured source size; carried on the global row and on this run's statistics
    private (long Files, long Bytes)? _sourceMeasure;

    /// <summary>Creates the run row. A simulated run is recorded read-only.</summary>
    public RunRecorder(SelvaFenDatabase database, BackupTask task, DateTime startedUtc,
        bool simulated = false, bool verification = false)
    {
        _database = database;
        _task = task;
        _simulated = simulated;
        _verification = verification;
        // One command both inserts the row and reads last_insert_rowid on the same connection, so
        // RunId is the id of this row. The Running status is later replaced by Finish.
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO runs(task_id, task_name, backup_type, started_utc, status, simulated, verification)
            VALUES ($task, $name, $type, $started, $status, $simulated, $verification);
            SELECT last_insert_rowid();
            """;
        // Both flags are stored as 0 or 1. Finish reads the same two fields to skip statistics and
        // success markers for simulated and verification runs.
        command.Parameters.AddWithValue("$simulated", simulated ? 1 : 0);
        command.Parameters.AddWithValue("$verification", verification ? 1 : 0);
        command.Parameters.AddWithValue("$task", task.Id.ToString());
        command.Parameters.AddWithValue("$name", task.Name);
        command.Parameters.AddWithValue("$type", task.Type.ToString());
        command.Parameters.AddWithValue("$started", SelvaFenDatabase.Iso(startedUtc));
        command.Parameters.AddWithValue("$status", RunStatus.Running.ToString());
        RunId = (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// Id of the runs row created by the constructor. Every buffered row and every write in Finish
    /// is keyed by it.
    /// </summary>
    public long RunId { get; }

    /// <summary>
    /// Adds an event row and may flush the whole batch on the calling thread, so a call can block
    /// on a database write when the limit is reached. The target stays null when the event is not
    /// tied to a destination.
    /// </summary>
    public void Event(EventLevel level, string code, string? path = null, string? detail = null, int? target = null)
    {
        lock (_gate)
        {
            _events.Add((DateTime.UtcNow, level, code, path, detail, target));
            FlushIfFull();
        }
    }

    /// <summary>
    /// Adds one per-file action row. Target defaults to 0, and verified is stored as 0 or 1 when
    /// the batch is written.
    /// </summary>
    public void File(FileAction action, string relPath, long size, string? hash, bool verified, int target = 0)
    {
        lock (_gate)
        {
            _files.Add((action, relPath, size, hash, verified, target));
            FlushIfFull();
        }
    }

    /// <summary>
    /// Called by each of the three catalog-changing methods before it takes the lock. A simulated
    /// run therefore throws, and nothing reaches the catalog lists.
    /// </summary>
    private void AboutToChangeCatalog()
    {
        if (_simulated) throw new InvalidOperationException("A simulated run must not change the catalog.");
    }

    /// <summary>
    /// Adds an insert-or-update of the catalog entry for relPath on one target. A null verifiedUtc
    /// stores NULL when written, because on conflict the upsert overwrites verified with the new
    /// value.
    /// </summary>
    public void CatalogSet(string relPath, long size, DateTime mtimeUtc, string? hash, int target = 0,
        DateTime? verifiedUtc = null)
    {
        AboutToChangeCatalog();
        lock (_gate)
        {
            _catalogUpserts.Add((relPath, size, mtimeUtc, hash, verifiedUtc, target));
            FlushIfFull();
        }
    }

    /// <summary>Records one confirmation of a file the current run did not touch.</summary>
    public void CatalogVerified(string relPath, DateTime verifiedUtc, int target = 0)
    {
        AboutToChangeCatalog();
        lock (_gate)
        {
            // If no catalog row exists for this path and target, the UPDATE in Flush matches
            // nothing and the stamp has no effect.
            _catalogVerified.Add((relPath, verifiedUtc, target));
            FlushIfFull();
        }
    }

    /// <summary>
    /// Writes all pending rows now instead of waiting for the batch limit.
    /// </summary>
    public void FlushNow()
    {
        lock (_gate) Flush();
    }

    /// <summary>
    /// Adds removal of one target's catalog entry. The shared path row is dropped only when no
    /// target still refers to it.
    /// </summary>
    public void CatalogRemove(string relPath, int target = 0)
    {
        AboutToChangeCatalog();
        lock (_gate)
        {
            _catalogDeletes.Add((relPath, target));
            FlushIfFull();
        }
    }

    /// <summary>
    /// Stores the finished source measurement. The global row feeds the projection
    /// calculation; the per-run row keeps the statistics page's table and graphs
    /// in step with that same figure.
    /// </summary>
    public void SourceMeasured(long files, long bytes)
    {
        lock (_gate)
        {
            // Kept so that RecordStatistics can put this figure on the statistics row, even though
            // Finish later rewrites runs.source_bytes from counters.SourceBytes.
            _sourceMeasure = (files, bytes);
            using (var connection = _database.Open())
            using (var command = connection.CreateCommand())
            {
                // The run row is updated at once, outside the batches, so the figure is stored
                // before the run ends.
                command.CommandText =
                    "UPDATE runs SET files_scanned = $files, source_bytes = $bytes WHERE id = $id";
                command.Parameters.AddWithValue("$files", files);
                command.Parameters.AddWithValue("$bytes", bytes);
                command.Parameters.AddWithValue("$id", RunId);
                command.ExecuteNonQuery();
            }
        }
        // The task-wide figure is written after the lock is released and only for runs that are
        // not simulated. A verification run still updates it.
        if (!_simulated) _database.SetSourceSize(_task.Id, DateTime.UtcNow, files, bytes);
    }

    /// <summary>
    /// Flushes pending rows in their own transaction. It then writes per-target results, the final
    /// run totals, statistics and success markers in one transaction, so those rows are committed
    /// together or not at all.
    /// </summary>
    public void Finish(RunStatus status, RunCounters counters, DateTime finishedUtc,
        string? versionFolder, IReadOnlyList<TargetResult> targets)
    {
        lock (_gate)
        {
            // Buffered events and catalog changes are committed first and stay stored even if the
            // transaction below fails.
            Flush();
            using var connection = _database.Open();
            using var transaction = connection.BeginTransaction();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO run_targets(run_id, target, destination, status, version_folder,
                        files_scanned, files_copied, files_unchanged, files_skipped, files_failed, files_deleted,
                        files_verified, files_recopied, files_mismatch, bytes_copied, rotation_checked, rotation_bytes,
                        copy_seconds, disk_id, disk_name)
                    VALUES ($run, $target, $destination, $status, $versions,
                        $scanned, $copied, $unchanged, $skipped, $failed, $deleted, $verified, $recopied, $mismatch, $bytes,
                        $rotationChecked, $rotationBytes, $copySeconds, $diskId, $diskName)
                    """;
                foreach (var target in targets)
                {
                    // AddWithValue appends to the collection, so the parameters are cleared for
                    // each target. Otherwise the second target would add duplicate names.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("$run", RunId);
                    command.Parameters.AddWithValue("$target", target.Index);
                    command.Parameters.AddWithValue("$destination", target.Destination);
                    AddDisk(command, target);
                    command.Parameters.AddWithValue("$status", target.Status.ToString());
                    // A target without a version folder stores NULL.
                    command.Parameters.AddWithValue("$versions", target.VersionFolder ?? (object)DBNull.Value);
                    // Binds $scanned through $copySeconds. These names match both this INSERT and
                    // the runs UPDATE below.
                    AddCounters(command, target.Counters);
                    command.ExecuteNonQuery();
                }
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    UPDATE runs SET
                        finished_utc = $finished, status = $status, version_folder = $versions,
                        files_scanned = $scanned, files_copied = $copied, files_unchanged = $unchanged,
                        files_skipped = $skipped, files_failed = $failed, files_deleted = $deleted,
                        files_verified = $verified, files_recopied = $recopied, files_mismatch = $mismatch,
                        bytes_copied = $bytes, source_bytes = $sourceBytes,
                        rotation_checked = $rotationChecked, rotation_bytes = $rotationBytes, copy_seconds = $copySeconds
                    WHERE id = $id
                    """;
                // A null SourceBytes stores NULL over the value that SourceMeasured wrote earlier.
                // RecordStatistics puts the measured figure back on the statistics row only.
                command.Parameters.AddWithValue("$sourceBytes", counters.SourceBytes ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$finished", SelvaFenDatabase.Iso(finishedUtc));
                command.Parameters.AddWithValue("$status", status.ToString());
                command.Parameters.AddWithValue("$versions", versionFolder ?? (object)DBNull.Value);
                AddCounters(command, counters);
                command.Parameters.AddWithValue("$id", RunId);
                command.ExecuteNonQuery();
                // RecordStatistics copies from the runs row that was just updated, inside the same
                // transaction, so it sees the final totals.
                if (!_simulated && !_verification) RecordStatistics(connection, transaction, finishedUtc, targets);
                if (!_simulated && !_verification && status is
                    (RunStatus.Success or RunStatus.Warning))
                {
                    // A run that failed completely must not shift the next differential
                    // window, but partial work still counts.
                    using var mark = connection.CreateCommand();
                    mark.Transaction = transaction;
                    // On conflict, the stored time becomes the larger of the old and new values. A
                    // run that finishes earlier than one already recorded therefore does not move
                    // the marker back.
                    mark.CommandText = """
                        INSERT INTO last_successes(task_id, finished_utc) VALUES ($task, $finished)
                        ON CONFLICT(task_id) DO UPDATE SET finished_utc = MAX(finished_utc, excluded.finished_utc)
                        """;
                    mark.Parameters.AddWithValue("$task", _task.Id.ToString());
                    mark.Parameters.AddWithValue("$finished", SelvaFenDatabase.Iso(finishedUtc));
                    mark.ExecuteNonQuery();
                }
                if (!_simulated && !_verification)
                {
                    using var mark = connection.CreateCommand();
                    mark.Transaction = transaction;
                    mark.CommandText = """
                        INSERT INTO destination_successes(task_id, destination, finished_utc) VALUES ($task, $destination, $finished)
                        ON CONFLICT(task_id, destination) DO UPDATE SET finished_utc = MAX(finished_utc, excluded.finished_utc)
                        """;
                    // Marked per destination from each target's own status. A target that
                    // succeeded is recorded even when the run as a whole did not.
                    foreach (var target in targets.Where(t => t.Status is RunStatus.Success or RunStatus.Warning))
                    {
                        // A target with a disk is recorded twice: under its plain destination and
                        // under the key built from the destination and the disk id. A target
                        // without a disk gets one row.
                        var aliases = target.Disk is { } disk
                            ? new[] { target.Destination, RotationDisks.RecordKey(target.Destination, disk.Id) }
                            : new[] { target.Destination };
                        foreach (var destination in aliases)
                        {
                            mark.Parameters.Clear();
                            mark.Parameters.AddWithValue("$task", _task.Id.ToString());
                            mark.Parameters.AddWithValue("$destination", destination);
                            mark.Parameters.AddWithValue("$finished", SelvaFenDatabase.Iso(finishedUtc));
                            mark.ExecuteNonQuery();
                        }
                    }
                }
            }
            // If anything above throws, the transaction is disposed without this commit and none
            // of the final rows are kept.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Freezes the statistics rows whose presence decides what the statistics page
    /// includes.
    /// </summary>
    private void RecordStatistics(SqliteConnection connection, SqliteTransaction transaction,
        DateTime finishedUtc, IReadOnlyList<TargetResult> targets)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // INSERT OR IGNORE leaves an existing run_stats row for this run unchanged, but the
            // updates below still apply to it. The CASE copies files_scanned into source_files
            // only when a source size is present; otherwise source_files stays NULL.
            command.CommandText = """
                INSERT OR IGNORE INTO run_stats(run_id, task_id, task_name, started_utc, finished_utc, status,
                    files_copied, files_deleted, files_failed, bytes_copied, source_files, source_bytes)
                SELECT id, task_id, task_name, started_utc, finished_utc, status,
                    files_copied, files_deleted, files_failed, bytes_copied,
                    CASE WHEN source_bytes IS NULL THEN NULL ELSE files_scanned END, source_bytes
                FROM runs WHERE id = $id
                """;
            command.Parameters.AddWithValue("$id", RunId);
            command.ExecuteNonQuery();

            // The same command is reused, so $id stays bound from the insert above.
            command.CommandText = """
                UPDATE run_stats SET copy_seconds = (SELECT copy_seconds FROM runs WHERE id = $id)
                WHERE run_id = $id
                """;
            command.ExecuteNonQuery();

            // When SourceMeasured ran, its figure replaces the values copied from the runs row.
            // $id is still bound, and only the two new parameters are added. Without a
            // measurement, the copied values stay.
            if (_sourceMeasure is { } measure)
            {
                command.CommandText =
                    "UPDATE run_stats SET source_files = $files, source_bytes = $bytes WHERE run_id = $id";
                command.Parameters.AddWithValue("$files", measure.Files);
                command.Parameters.AddWithValue("$bytes", measure.Bytes);
                command.ExecuteNonQuery();
            }

            using (var per = connection.CreateCommand())
            {
                per.Transaction = transaction;
                per.CommandText = """
                    INSERT OR REPLACE INTO stat_targets(run_id, target, task_id, destination, files_copied, files_deleted,
                        files_failed, bytes_copied, copy_seconds, disk_id, disk_name)
                    VALUES ($run, $target, $task, $destination, $copied, $deleted, $failed, $bytes, $seconds, $diskId, $diskName)
                    """;
                // accepted skips attempted nothing and do not count
                foreach (var target in targets.Where(t => t.Status != RunStatus.Skipped))
                {
                    per.Parameters.Clear();
                    per.Parameters.AddWithValue("$run", RunId);
                    per.Parameters.AddWithValue("$target", target.Index);
                    per.Parameters.AddWithValue("$task", _task.Id.ToString());
                    // Statistics rows use StatisticsDestination, while run_targets above stores
                    // Destination.
                    per.Parameters.AddWithValue("$destination", target.StatisticsDestination);
                    AddDisk(per, target);
                    per.Parameters.AddWithValue("$copied", target.Counters.FilesCopied);
                    per.Parameters.AddWithValue("$deleted", target.Counters.FilesDeleted);
                    per.Parameters.AddWithValue("$failed", target.Counters.FilesFailed);
                    per.Parameters.AddWithValue("$bytes", target.Counters.BytesCopied);
                    // A null CopySeconds is stored as NULL.
                    per.Parameters.AddWithValue("$seconds", target.Counters.CopySeconds ?? (object)DBNull.Value);
                    per.ExecuteNonQuery();
                }
            }

            using var space = connection.CreateCommand();
            space.Transaction = transaction;
            space.CommandText = """
                INSERT OR REPLACE INTO destination_space(run_id, target, task_id, destination, measured_utc, free_bytes, total_bytes,
                    disk_id, disk_name)
                VALUES ($run, $target, $task, $destination, $time, $free, $total, $diskId, $diskName)
                """;
            foreach (var target in targets)
            {
                // Targets without a space measurement are skipped. The measurement time recorded
                // is the run's finish time, not the time the space was read.
                if (target.Space is not { } measured) continue;
                space.Parameters.Clear();
                space.Parameters.AddWithValue("$run", RunId);
                space.Parameters.AddWithValue("$target", target.Index);
                space.Parameters.AddWithValue("$task", _task.Id.ToString());
                space.Parameters.AddWithValue("$destination", target.StatisticsDestination);
                AddDisk(space, target);
                space.Parameters.AddWithValue("$time", SelvaFenDatabase.Iso(finishedUtc));
                space.Parameters.AddWithValue("$free", measured.Free);
                space.Parameters.AddWithValue("$total", measured.Total);
                space.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Binds $diskId and $diskName, both NULL when the target has no disk. Every statement that
    /// names these parameters relies on this call.
    /// </summary>
    private static void AddDisk(SqliteCommand command, TargetResult target)
    {
        command.Parameters.AddWithValue("$diskId", target.Disk?.Id.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$diskName", target.Disk?.Name ?? (object)DBNull.Value);
    }

    /// <summary>
    /// Binds thirteen counter parameters. CopySeconds may be null and is stored as NULL.
    /// </summary>
    private static void AddCounters(SqliteCommand command, RunCounters counters)
    {
        command.Parameters.AddWithValue("$scanned", counters.FilesScanned);
        command.Parameters.AddWithValue("$copied", counters.FilesCopied);
        command.Parameters.AddWithValue("$unchanged", counters.FilesUnchanged);
        command.Parameters.AddWithValue("$skipped", counters.FilesSkipped);
        command.Parameters.AddWithValue("$failed", counters.FilesFailed);
        command.Parameters.AddWithValue("$deleted", counters.FilesDeleted);
        command.Parameters.AddWithValue("$verified", counters.FilesVerified);
        command.Parameters.AddWithValue("$recopied", counters.FilesRecopied);
        command.Parameters.AddWithValue("$mismatch", counters.FilesMismatch);
        command.Parameters.AddWithValue("$bytes", counters.BytesCopied);
        command.Parameters.AddWithValue("$rotationChecked", counters.RotationChecked);
        command.Parameters.AddWithValue("$rotationBytes", counters.RotationBytes);
        command.Parameters.AddWithValue("$copySeconds", counters.CopySeconds ?? (object)DBNull.Value);
    }

    /// <summary>
    /// Writes any rows still pending. It does not finish the run, so a recorder disposed without
    /// Finish leaves the runs row as it was last written.
    /// </summary>
    public void Dispose()
    {
        lock (_gate) Flush();
    }

    private void FlushIfFull()
    {
        // Called after each add while the lock is held. The count covers all five lists together,
        // not each list on its own.
        if (_events.Count + _files.Count + _catalogUpserts.Count + _catalogDeletes.Count + _catalogVerified.Count
            >= BatchSize) Flush();
    }

    private void Flush()
    {
        // With nothing pending, no connection is opened. Otherwise every pending list is written
        // inside one transaction.
        if (_events.Count + _files.Count + _catalogUpserts.Count + _catalogDeletes.Count + _catalogVerified.Count == 0) return;
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        if (_events.Count > 0)
        {
            // Each statement is prepared once per flush, then run once per pending row with only
            // its values rebound.
            using var command = Prepare(connection, transaction,
                "INSERT INTO run_events(run_id, time_utc, level, code, path, detail, target) " +
                "VALUES ($run, $time, $level, $code, $path, $detail, $target)",
                "$run", "$time", "$level", "$code", "$path", "$detail", "$target");
            foreach (var item in _events)
                Run(command, RunId, SelvaFenDatabase.Iso(item.Time), item.Level.ToString(), item.Code,
                    item.Path, item.Detail, item.Target);
            _events.Clear();
        }
        if (_files.Count > 0)
        {
            using var command = Prepare(connection, transaction,
                "INSERT INTO run_files(run_id, action, rel_path, size, hash, verified, target) " +
                "VALUES ($run, $action, $path, $size, $hash, $verified, $target)",
                "$run", "$action", "$path", "$size", "$hash", "$verified", "$target");
            foreach (var item in _files)
                Run(command, RunId, item.Action.ToString(), item.RelPath, item.Size, item.Hash,
                    item.Verified ? 1 : 0, item.Target);
            _files.Clear();
        }
        // catalog paths are shared across targets; the target number lives in catalog.target
        long? taskKey = _catalogUpserts.Count + _catalogVerified.Count + _catalogDeletes.Count > 0
            ? SelvaFenDatabase.CatalogTaskKey(connection, transaction, _task.Id) : null;
        // taskKey is looked up only when some catalog list has rows. All three catalog statements
        // bind it as $task.
        if (_catalogUpserts.Count > 0)
        {
            // The path row is inserted first, ignoring duplicates, so the subquery in the next
            // statement finds its id.
            using var paths = Prepare(connection, transaction,
                "INSERT INTO catalog_paths(task, rel_path) VALUES ($task, $path) ON CONFLICT DO NOTHING",
                "$task", "$path");
            // An existing entry for the same path and target is overwritten in full, including
            // copied_run_id, which then points at this run.
            using var command = Prepare(connection, transaction,
                "INSERT INTO catalog(path_id, target, task, size, mtime, hash, copied_run_id, verified) " +
                "VALUES ((SELECT id FROM catalog_paths WHERE task = $task AND rel_path = $path), $target, $task, $size, $mtime, $hash, $run, $verified) " +
                "ON CONFLICT(path_id, target) DO UPDATE SET " +
                "    size = excluded.size, mtime = excluded.mtime, " +
                "    hash = excluded.hash, copied_run_id = excluded.copied_run_id, " +
                "    verified = excluded.verified",
                "$task", "$path", "$target", "$size", "$mtime", "$hash", "$run", "$verified");
            foreach (var item in _catalogUpserts)
            {
                Run(paths, taskKey, item.Path);
                // Times are stored as ticks, and a null VerifiedUtc becomes NULL.
                Run(command, taskKey, item.Path, item.Target, item.Size,
                    SelvaFenDatabase.Ticks(item.MtimeUtc), SelvaFenDatabase.HashValue(item.Hash ?? ""),
                    RunId, item.VerifiedUtc is { } v ? SelvaFenDatabase.Ticks(v) : null);
            }
            _catalogUpserts.Clear();
        }
        if (_catalogVerified.Count > 0)
        {
            using var command = Prepare(connection, transaction,
                "UPDATE catalog SET verified = $verified WHERE path_id = (SELECT id FROM catalog_paths WHERE task = $task AND rel_path = $path) AND target = $target",
                "$verified", "$task", "$path", "$target");
            // Values are bound in Prepare's order: verified time, task key, path, target.
            foreach (var (path, verifiedUtc, target) in _catalogVerified)
                Run(command, SelvaFenDatabase.Ticks(verifiedUtc), taskKey, path, target);
            _catalogVerified.Clear();
        }
        if (_catalogDeletes.Count > 0)
        {
            using var command = Prepare(connection, transaction,
                "DELETE FROM catalog WHERE path_id = (SELECT id FROM catalog_paths WHERE task = $task AND rel_path = $path) AND target = $target",
                "$task", "$path", "$target");
            using var tidy = Prepare(connection, transaction,
                "DELETE FROM catalog_paths WHERE task = $task AND rel_path = $path " +
                "    AND NOT EXISTS (SELECT 1 FROM catalog c WHERE c.path_id = catalog_paths.id)",
                "$task", "$path");
            foreach (var (path, target) in _catalogDeletes)
            {
                // The catalog row is deleted first. The path row is then removed only if no target
                // still uses it, so deleting target 0 of a path also held by target 1 keeps the
                // path row.
                Run(command, taskKey, path, target);
                Run(tidy, taskKey, path);
            }
            _catalogDeletes.Clear();
        }
        // If any statement throws, the transaction is disposed without this commit and none of the
        // batch is stored.
        transaction.Commit();
    }

    /// <summary>
    /// Creates a command tied to the transaction, with empty parameters in the given order, and
    /// prepares it. The caller disposes the command.
    /// </summary>
    private static SqliteCommand Prepare(SqliteConnection connection, SqliteTransaction transaction, string sql,
        params string[] names)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var name in names) command.Parameters.Add(new SqliteParameter { ParameterName = name });
        command.Prepare();
        return command;
    }

    /// <summary>
    /// Assigns values to parameters by index, so the values must follow the order of the names
    /// passed to Prepare. A null value becomes DBNull.
    /// </summary>
    private static void Run(SqliteCommand command, params object?[] values)
    {
        for (var i = 0; i < values.Length; i++) command.Parameters[i].Value = values[i] ?? DBNull.Value;
        command.ExecuteNonQuery();
    }
}
