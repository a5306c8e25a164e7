using System.Data.Common;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using Microsoft.Data.Sqlite;

namespace SelvaFen.Core.Storage;

/// <summary>The structured history of everything done: runs, what happened to each file, and a catalog of what the destinations hold. Versioned schema.</summary>
public sealed class SelvaFenDatabase
{
    /// <summary>
    /// The schema's meta insert writes '1'. INSERT OR IGNORE leaves an existing row as it was.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>The connection string, built once from the path.</summary>
    private readonly string _connectionString;
    /// <summary>
    /// Every statement is IF NOT EXISTS or OR IGNORE, so the whole script runs on every open.
    /// CurrentTables is derived from it, so any table or column added here makes ReplaceWith refuse
    /// files that lack it.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS runs (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            task_id         TEXT    NOT NULL,
            task_name       TEXT    NOT NULL,
            backup_type     TEXT    NOT NULL,
            started_utc     TEXT    NOT NULL,
            finished_utc    TEXT,
            status          TEXT    NOT NULL,
            version_folder  TEXT,
            files_scanned   INTEGER NOT NULL DEFAULT 0,
            files_copied    INTEGER NOT NULL DEFAULT 0,
            files_unchanged INTEGER NOT NULL DEFAULT 0,
            files_skipped   INTEGER NOT NULL DEFAULT 0,
            files_failed    INTEGER NOT NULL DEFAULT 0,
            files_deleted   INTEGER NOT NULL DEFAULT 0,
            files_verified  INTEGER NOT NULL DEFAULT 0,
            files_recopied  INTEGER NOT NULL DEFAULT 0,
            files_mismatch  INTEGER NOT NULL DEFAULT 0,
            bytes_copied    INTEGER NOT NULL DEFAULT 0,
            source_bytes    INTEGER,
            simulated       INTEGER NOT NULL DEFAULT 0,
            verification    INTEGER NOT NULL DEFAULT 0,
            rotation_checked INTEGER NOT NULL DEFAULT 0,
            rotation_bytes  INTEGER NOT NULL DEFAULT 0,
            copy_seconds    REAL
        );
        CREATE INDEX IF NOT EXISTS ix_runs_task ON runs(task_id, started_utc);

        -- target: index of the destination (0 = main); NULL for events about the whole run.
        CREATE TABLE IF NOT EXISTS run_events (
            id        INTEGER PRIMARY KEY AUTOINCREMENT,
            run_id    INTEGER NOT NULL REFERENCES runs(id) ON DELETE CASCADE,
            time_utc  TEXT    NOT NULL,
            level     TEXT    NOT NULL,
            code      TEXT    NOT NULL,
            path      TEXT,
            detail    TEXT,
            target    INTEGER
        );
        CREATE INDEX IF NOT EXISTS ix_run_events_run ON run_events(run_id, level);

        CREATE TABLE IF NOT EXISTS run_files (
            id        INTEGER PRIMARY KEY AUTOINCREMENT,
            run_id    INTEGER NOT NULL REFERENCES runs(id) ON DELETE CASCADE,
            action    TEXT    NOT NULL,
            rel_path  TEXT    NOT NULL,
            size      INTEGER NOT NULL,
            hash      TEXT,
            verified  INTEGER NOT NULL DEFAULT 0,
            target    INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS ix_run_files_run ON run_files(run_id);

        -- One row per destination of a run; the runs row holds the main destination's numbers.
        CREATE TABLE IF NOT EXISTS run_targets (
            run_id          INTEGER NOT NULL REFERENCES runs(id) ON DELETE CASCADE,
            target          INTEGER NOT NULL,
            destination     TEXT    NOT NULL,
            status          TEXT    NOT NULL,
            version_folder  TEXT,
            files_scanned   INTEGER NOT NULL DEFAULT 0,
            files_copied    INTEGER NOT NULL DEFAULT 0,
            files_unchanged INTEGER NOT NULL DEFAULT 0,
            files_skipped   INTEGER NOT NULL DEFAULT 0,
            files_failed    INTEGER NOT NULL DEFAULT 0,
            files_deleted   INTEGER NOT NULL DEFAULT 0,
            files_verified  INTEGER NOT NULL DEFAULT 0,
            files_recopied  INTEGER NOT NULL DEFAULT 0,
            files_mismatch  INTEGER NOT NULL DEFAULT 0,
            bytes_copied    INTEGER NOT NULL DEFAULT 0,
            rotation_checked INTEGER NOT NULL DEFAULT 0,
            rotation_bytes  INTEGER NOT NULL DEFAULT 0,
            copy_seconds    REAL,
            -- Disks taken in turn: which one the destination was. Null for any other destination.
            disk_id         TEXT,
            disk_name       TEXT,
            PRIMARY KEY (run_id, target)
        );

        CREATE TABLE IF NOT EXISTS catalog_tasks (
            id       INTEGER PRIMARY KEY,
            task_id  TEXT    NOT NULL UNIQUE
        );
        CREATE TABLE IF NOT EXISTS catalog_paths (
            id        INTEGER PRIMARY KEY,
            task      INTEGER NOT NULL,
            rel_path  TEXT    NOT NULL COLLATE NOCASE,
            UNIQUE (task, rel_path)
        );
        -- hash: the bytes of the hash; a value that was not hexadecimal text stays as it was.
        -- verified: when the copy was last found intact, null if never.
        CREATE TABLE IF NOT EXISTS catalog (
            path_id        INTEGER NOT NULL,
            target         INTEGER NOT NULL,
            task           INTEGER NOT NULL,
            size           INTEGER NOT NULL,
            mtime          INTEGER NOT NULL,
            hash           BLOB    NOT NULL,
            copied_run_id  INTEGER,
            verified       INTEGER,
            PRIMARY KEY (path_id, target)
        ) WITHOUT ROWID;
        -- Copies never read back since they were made (verified null) come first in the rotating
        -- verification, then those checked longest ago: the index gives it that order.
        CREATE INDEX IF NOT EXISTS ix_catalog_queue ON catalog(task, target, verified);

        -- The scheduled time of the last run the scheduler started for each task. Kept apart
        -- from the history, so that deleting runs never makes a past time run again.
        CREATE TABLE IF NOT EXISTS schedule_marks (
            task_id   TEXT PRIMARY KEY,
            due_utc   TEXT NOT NULL
        );

        -- The folder each position of a task's catalog belongs to, so the catalog follows its
        -- folder when the destinations change order.
        CREATE TABLE IF NOT EXISTS catalog_owners (
            task_id      TEXT    NOT NULL,
            target       INTEGER NOT NULL,
            destination  TEXT    NOT NULL,
            PRIMARY KEY (task_id, target)
        );

        -- The end of each task's latest completed backup, kept apart from the runs for the same
        -- reason: pruning or emptying the log must not make a task look overdue.
        CREATE TABLE IF NOT EXISTS last_successes (
            task_id       TEXT PRIMARY KEY,
            finished_utc  TEXT NOT NULL
        );

        -- The same for each destination, by its path, for the optional ones: a run that leaves
        -- one out tells from this how long it has gone without a backup.
        CREATE TABLE IF NOT EXISTS destination_successes (
            task_id       TEXT NOT NULL,
            destination   TEXT NOT NULL COLLATE NOCASE,
            finished_utc  TEXT NOT NULL,
            PRIMARY KEY (task_id, destination)
        );

        -- The statistics outlive the log: pruning or emptying it must not erase the figures of
        -- the past. Only "Reset statistics" empties them.
        CREATE TABLE IF NOT EXISTS run_stats (
            run_id         INTEGER PRIMARY KEY,
            task_id        TEXT    NOT NULL,
            task_name      TEXT    NOT NULL,
            started_utc    TEXT    NOT NULL,
            finished_utc   TEXT,
            status         TEXT    NOT NULL,
            files_copied   INTEGER NOT NULL DEFAULT 0,
            files_deleted  INTEGER NOT NULL DEFAULT 0,
            files_failed   INTEGER NOT NULL DEFAULT 0,
            bytes_copied   INTEGER NOT NULL DEFAULT 0,
            source_files   INTEGER,
            source_bytes   INTEGER,
            copy_seconds   REAL
        );
        CREATE INDEX IF NOT EXISTS ix_run_stats_task ON run_stats(task_id, started_utc);

        -- Disks taken in turn: their figures are kept under the folder and the disk's name, and
        -- the disk's id lets a renamed disk keep them.
        CREATE TABLE IF NOT EXISTS destination_space (
            run_id        INTEGER NOT NULL,
            target        INTEGER NOT NULL,
            task_id       TEXT    NOT NULL,
            destination   TEXT    NOT NULL,
            measured_utc  TEXT    NOT NULL,
            free_bytes    INTEGER NOT NULL,
            total_bytes   INTEGER NOT NULL,
            disk_id       TEXT,
            disk_name     TEXT,
            PRIMARY KEY (run_id, target)
        );

        -- Each destination's figures for the statistics, which outlive the log as run_stats
        -- does: the run_stats row holds the main destination's only.
        CREATE TABLE IF NOT EXISTS stat_targets (
            run_id         INTEGER NOT NULL,
            target         INTEGER NOT NULL,
            task_id        TEXT    NOT NULL,
            destination    TEXT    NOT NULL,
            files_copied   INTEGER NOT NULL DEFAULT 0,
            files_deleted  INTEGER NOT NULL DEFAULT 0,
            files_failed   INTEGER NOT NULL DEFAULT 0,
            bytes_copied   INTEGER NOT NULL DEFAULT 0,
            copy_seconds   REAL,
            disk_id        TEXT,
            disk_name      TEXT,
            PRIMARY KEY (run_id, target)
        );
        CREATE INDEX IF NOT EXISTS ix_stat_targets_task ON stat_targets(task_id);

        -- Kept apart from the runs so that pruning or deleting history does not lose the size.
        CREATE TABLE IF NOT EXISTS source_sizes (
            task_id       TEXT    PRIMARY KEY,
            measured_utc  TEXT    NOT NULL,
            files         INTEGER NOT NULL,
            bytes         INTEGER NOT NULL
        );

        CREATE TABLE IF NOT EXISTS meta (
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL
        );
        INSERT OR IGNORE INTO meta(key, value) VALUES ('schema_version', '1');
        """;

    private const string CatalogTable = """
        CREATE TABLE IF NOT EXISTS catalog_tasks (
            id       INTEGER PRIMARY KEY,
            task_id  TEXT    NOT NULL UNIQUE
        );
        CREATE TABLE IF NOT EXISTS catalog_paths (
            id        INTEGER PRIMARY KEY,
            task      INTEGER NOT NULL,
            rel_path  TEXT    NOT NULL COLLATE NOCASE,
            UNIQUE (task, rel_path)
        );
        -- hash: the bytes of the hash; a value that was not hexadecimal text stays as it was.
        -- verified: when the copy was last found intact, null if never.
        CREATE TABLE IF NOT EXISTS catalog (
            path_id        INTEGER NOT NULL,
            target         INTEGER NOT NULL,
            task           INTEGER NOT NULL,
            size           INTEGER NOT NULL,
            mtime          INTEGER NOT NULL,
            hash           BLOB    NOT NULL,
            copied_run_id  INTEGER,
            verified       INTEGER,
            PRIMARY KEY (path_id, target)
        ) WITHOUT ROWID;
        """;

    /// <summary>The catalog task id of the task given as $task, for use inside a statement.</summary>
    internal const string TaskKey = "(SELECT id FROM catalog_tasks WHERE task_id = $task)";

    /// <summary>Removes the task's paths no catalog entry refers to any more.</summary>
    private const string DeleteUnusedPaths = """
        DELETE FROM catalog_paths WHERE task = (SELECT id FROM catalog_tasks WHERE task_id = $task)
            AND NOT EXISTS (SELECT 1 FROM catalog c WHERE c.path_id = catalog_paths.id)
        """;

    /// <summary>Copies runs into the statistics; a WHERE clause chooses which.</summary>
    internal const string CopyRunsToStats = """
        INSERT OR IGNORE INTO run_stats(run_id, task_id, task_name, started_utc, finished_utc, status,
            files_copied, files_deleted, files_failed, bytes_copied, source_files, source_bytes)
        SELECT id, task_id, task_name, started_utc, finished_utc, status,
            files_copied, files_deleted, files_failed, bytes_copied,
            CASE WHEN source_bytes IS NULL THEN NULL ELSE files_scanned END, source_bytes
        FROM runs
        """;

    /// <summary>The database file.</summary>
    public string Path { get; }

    /// <summary>Opens the database, creating its folder and any missing tables.</summary>
    public SelvaFenDatabase(string path)
    {
        Path = path;
        // GetDirectoryName must yield a folder. The result is null-forgiven, so a path without one
        // fails here.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
            DefaultTimeout = 30,
        }.ToString();
        // Runs last, because Open needs the connection string built above.
        Initialize();
    }

    /// <summary>The database in the common application data folder.</summary>
    public static string DefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelvaFen", "selvafen.db");

    /// <summary>Opens a connection with foreign keys on and a busy timeout.</summary>
    public SqliteConnection Open()
    {
        // foreign_keys and busy_timeout are per-connection settings, so every connection sets
        // them. Without foreign keys, deleting a runs row would leave its events, files and
        // targets behind, since they rely on ON DELETE CASCADE.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 30000;
            """;
        command.ExecuteNonQuery();
        return connection;
    }
    /// <summary>Creates any missing tables; the WAL journal is set here, once, since it is a property of the file.</summary>
    private void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The WAL journal mode is set ahead of the schema so that the tables are created under it.
        // It stays with the file for later connections.
        command.CommandText = "PRAGMA journal_mode = WAL;\n" + Schema;
        command.ExecuteNonQuery();
    }
    /// <summary>The database written to another file: the history export. VACUUM INTO runs in a read transaction, so it does not block the backups running alongside it.</summary>
    public void CopyTo(string file)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // VACUUM INTO fails when the target file already exists and is not empty. The path is
        // bound as a parameter, not spliced into the SQL.
        command.CommandText = "VACUUM INTO $file";
        command.Parameters.AddWithValue("$file", file);
        command.ExecuteNonQuery();
    }

    /// <summary>The database with its WAL and other files removed: leftovers of a failed transfer, for which a lock that cannot be cleared is nothing worth stopping for.</summary>
    public static void DeleteFiles(string path)
    {
        // The side files go before the main file. Each deletion fails on its own, so one locked
        // file does not keep the others. A file that is not there does not raise.
        foreach (var candidate in new[] { path + "-wal", path + "-shm", path + "-journal", path })
        {
            try
            {
                File.Delete(candidate);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Replaces this database with the one in <paramref name="file"/>: how a history is imported or restored. A file that is not a history, or one from an earlier layout, is refused, since taking it over would need a translation.</summary>
    public void ReplaceWith(string file)
    {
        // Pooling is off so that disposing the connection closes the imported file instead of
        // keeping it open in a pool.
        using (var source = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString()))
        {
            source.Open();
            Dictionary<string, HashSet<string>> tables;
            try
            {
                // A file that is not a SQLite database fails on this first query rather than on
                // Open.
                tables = Tables(source);
            }
            catch (SqliteException exception)
            {
                // The SQLite error is kept as the inner exception.
                throw new ConfigFileException("Not a SelvaFen history", exception);
            }
            // The version number is not enough to trust a file: it is a counter since 1, and
            // any other program can store its own number there, so it proves nothing on its
            // own. It is taken as ours when the file holds our layout, a layout from a later
            // version of this one included.
            if (!tables.TryGetValue("runs", out var columns) || !columns.Contains("task_id"))
                throw new ConfigFileException("Not a SelvaFen history", null);
            // Every current table must be present with at least its current columns. Extra tables
            // or columns are allowed, which is what lets a later layout through.
            if (CurrentTables.Value.Any(table =>
                    !tables.TryGetValue(table.Key, out var present) || !table.Value.IsSubsetOf(present)))
                throw new ConfigFileException("SelvaFen history in an earlier layout", null)
                { OldHistory = true };
            using var destination = Open();
            source.BackupDatabase(destination);
        }
        // Runs the schema again over the copied content and sets WAL on it.
        Initialize();
    }

    /// <summary>The columns of every table of a database, by table name. Comparison is case-insensitive: SQLite names are the same whatever the case.</summary>
    private static Dictionary<string, HashSet<string>> Tables(SqliteConnection connection)
    {
        // Both table and column names compare case-insensitively, so a differently cased name
        // still matches the schema.
        var tables = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT m.name, p.name FROM sqlite_master m JOIN pragma_table_info(m.name) p
            WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite\_%' ESCAPE '\'
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var table = reader.GetString(0);
            if (!tables.TryGetValue(table, out var columns))
                tables[table] = columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            columns.Add(reader.GetString(1));
        }
        return tables;
    }

    /// <summary>
    /// Built once per process, on first use, by running the schema on an in-memory database.
    /// </summary>
    private static readonly Lazy<Dictionary<string, HashSet<string>>> CurrentTables = new(() =>
    {
        // From the schema itself, so that importing a file from an earlier layout is refused by
        // any change to it rather than by a list that would have to be kept in step with it.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
        return Tables(connection);
    });

    /// <summary>The catalog task id of the task, creating it when this is the catalog's first word of it: one per task, however many destinations it has.</summary>
    internal static long CatalogTaskKey(SqliteConnection connection, SqliteTransaction transaction, Guid taskId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The insert is a no-op for a known task. The select then returns the id either way, and
        // since the insert yields no rows, the scalar is that id.
        command.CommandText = """
            INSERT INTO catalog_tasks(task_id) VALUES ($task) ON CONFLICT DO NOTHING;
            SELECT id FROM catalog_tasks WHERE task_id = $task;
            """;
        command.Parameters.AddWithValue("$task", taskId.ToString());
        // SQLite integers come back as Int64, hence the cast.
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>The bytes of a hash for its column, or the text itself for a value that is not hexadecimal text.</summary>
    internal static object HashValue(string hash) =>
        hash.Length > 0 && hash.Length % 2 == 0 && hash.All(char.IsAsciiHexDigit)
            ? Convert.FromHexString(hash)
            : hash;

    /// <summary>A hash column, whichever of the two kinds it holds.</summary>
    private static string ReadHash(SqliteDataReader reader, int ordinal) =>
        reader.GetValue(ordinal) is byte[] bytes
            ? Convert.ToHexStringLower(bytes)
            : reader.GetString(ordinal);

    /// <summary>Times are kept as ticks (always UTC): they order the rotating verification, and are far cheaper to compute over than the text they would otherwise have to be.</summary>
    internal static long Ticks(DateTime time) => time.ToUniversalTime().Ticks;

    /// <summary>
    /// The kind is set to UTC because Ticks always stores UTC ticks.
    /// </summary>
    private static DateTime FromTicks(long ticks) => new(ticks, DateTimeKind.Utc);

    /// <summary>Deletes the statistics, of one task or of them all. The history and the catalog stay.</summary>
    public void ResetStatistics(Guid? taskId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Touches only the three statistics tables. Runs, their events and files, the catalog,
        // successes and marks stay.
        command.CommandText = taskId is null
            ? "DELETE FROM run_stats; DELETE FROM stat_targets; DELETE FROM destination_space;"
            : "DELETE FROM run_stats WHERE task_id = $task;" +
              "DELETE FROM stat_targets WHERE task_id = $task;" +
              "DELETE FROM destination_space WHERE task_id = $task;";
        // The parameter is bound only when the statement refers to it.
        if (taskId is not null) command.Parameters.AddWithValue("$task", taskId.Value.ToString());
        command.ExecuteNonQuery();
    }


    /// <summary>Remembers the last size measured of a task's source.</summary>
    public void SetSourceSize(Guid taskId, DateTime measuredUtc, long files, long bytes)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // One row per task: a new measurement overwrites the previous one.
        command.CommandText = """
            INSERT INTO source_sizes(task_id, measured_utc, files, bytes) VALUES ($task, $time, $files, $bytes)
            ON CONFLICT(task_id) DO UPDATE SET measured_utc = excluded.measured_utc, files = excluded.files, bytes = excluded.bytes
            """;
        command.Parameters.AddWithValue("$task", taskId.ToString());
        command.Parameters.AddWithValue("$time", Iso(measuredUtc));
        command.Parameters.AddWithValue("$files", files);
        command.Parameters.AddWithValue("$bytes", bytes);
        command.ExecuteNonQuery();
    }
    /// <summary>Remembers when the scheduler last started the given task, by the time it was due.</summary>
    public void SetScheduleMark(Guid taskId, DateTime dueUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO schedule_marks(task_id, due_utc) VALUES ($task, $due)
            ON CONFLICT(task_id) DO UPDATE SET due_utc = excluded.due_utc
            """;
        command.Parameters.AddWithValue("$task", taskId.ToString());
        command.Parameters.AddWithValue("$due", Iso(dueUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>Every task's mark: the time the scheduler last started a run for it.</summary>
    public Dictionary<Guid, DateTime> GetScheduleMarks()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT task_id, due_utc FROM schedule_marks";
        using var reader = command.ExecuteReader();
        var marks = new Dictionary<Guid, DateTime>();
        while (reader.Read())
            marks[Guid.Parse(reader.GetString(0))] = ParseUtc(reader.GetString(1));
        return marks;
    }

    /// <summary>A stored instant, read back as UTC whether the value is this program's form or SQLite's own.</summary>
    internal static DateTime ParseUtc(string value) => DateTime.Parse(
        value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();

    /// <summary>Records something that happened during a run.</summary>
    public void AddEvent(long runId, EventLevel level, string code, string? path = null, string? detail = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // target is left null, which marks an event about the whole run.
        command.CommandText = """
            INSERT INTO run_events(run_id, time_utc, level, code, path, detail)
            VALUES ($run, $time, $level, $code, $path, $detail)
            """;
        command.Parameters.AddWithValue("$run", runId);
        // The time stored is when the event is recorded, not a time taken from the run.
        command.Parameters.AddWithValue("$time", Iso(DateTime.UtcNow));
        command.Parameters.AddWithValue("$level", level.ToString());
        command.Parameters.AddWithValue("$code", code);
        command.Parameters.AddWithValue("$path", path ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$detail", detail ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>Marks the runs that never finished as failed: the process went away (crash, stop, power) mid-run. An "Interrupted" event records it, and the run's end is set to its last other event, which is when it last did anything. Their figures go into the statistics. Done at startup, since while the app runs its own runs are the only ones in Running status.</summary>
    public int MarkInterruptedRuns()
    {
        using var connection = Open();
        // One transaction, so the event, the Failed status and the statistics rows are written
        // together or not at all.
        using var transaction = connection.BeginTransaction();
        // The ids first: the statistics are copied for exactly the runs marked here.
        List<long> ids = [];
        using (var find = connection.CreateCommand())
        {
            find.Transaction = transaction;
            find.CommandText = "SELECT id FROM runs WHERE status = $running";
            find.Parameters.AddWithValue("$running", RunStatus.Running.ToString());
            using var reader = find.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetInt64(0));
        }
        // With nothing running, the transaction is disposed uncommitted, and nothing was written.
        if (ids.Count == 0) return 0;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The event insert has to come first, because it selects runs still in Running status and
        // the update then changes that. The MAX skips the Interrupted event by its code. Example:
        // last other event at 10:42, so the end is 10:42. With no other event the end is
        // started_utc, a zero duration.
        command.CommandText = """
            INSERT INTO run_events(run_id, time_utc, level, code)
            SELECT id, $now, $level, $code FROM runs WHERE status = $running;
            UPDATE runs SET status = $failed,
                finished_utc = COALESCE((SELECT MAX(time_utc) FROM run_events e WHERE e.run_id = runs.id AND e.code <> $code), started_utc)
            WHERE status = $running;
            """;
        command.Parameters.AddWithValue("$now", Iso(DateTime.UtcNow));
        command.Parameters.AddWithValue("$level", nameof(EventLevel.Error));
        command.Parameters.AddWithValue("$code", "Interrupted");
        command.Parameters.AddWithValue("$running", nameof(RunStatus.Running));
        command.Parameters.AddWithValue("$failed", nameof(RunStatus.Failed));
        command.ExecuteNonQuery();
        using (var record = connection.CreateCommand())
        {
            record.Transaction = transaction;
            // Like CopyRunsToStats, limited to the runs marked here. Simulated and verification
            // runs never reach the statistics. OR IGNORE keeps a stats row already there.
            // source_files is taken only when source_bytes is known.
            record.CommandText = """
                INSERT OR IGNORE INTO run_stats(run_id, task_id, task_name, started_utc, finished_utc, status,
                    files_copied, files_deleted, files_failed, bytes_copied, source_files, source_bytes)
                SELECT id, task_id, task_name, started_utc, finished_utc, status,
                    files_copied, files_deleted, files_failed, bytes_copied,
                    CASE WHEN source_bytes IS NULL THEN NULL ELSE files_scanned END, source_bytes
                FROM runs WHERE simulated = 0 AND verification = 0 AND id = $id
                """;
            // One prepared command, rebound for each id.
            var runId = record.Parameters.Add("$id", SqliteType.Integer);
            foreach (var id in ids)
            {
                runId.Value = id;
                record.ExecuteNonQuery();
            }
        }
        transaction.Commit();
        return ids.Count;
    }

    /// <summary>Deletes the runs that started before the given time, with their files and events.</summary>
    public int PruneHistory(DateTime olderThanUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Compares the stored text. That orders by time because Iso writes every UTC time in the
        // same fixed-width "O" form. Files, events and targets go by cascade. The statistics
        // tables have no foreign key and stay.
        command.CommandText = "DELETE FROM runs WHERE started_utc < $limit";
        command.Parameters.AddWithValue("$limit", Iso(olderThanUtc));
        return command.ExecuteNonQuery();
    }

    /// <summary>Deletes one run, with its files and events.</summary>
    public bool DeleteRun(long runId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM runs WHERE id = $id";
        command.Parameters.AddWithValue("$id", runId);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>Deletes the runs still in Running status, with their statistics, files and events. Returns how many runs were deleted.</summary>
    internal int DeleteUnfinishedRuns()
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The statistics subqueries below bind the same parameter.
        command.Parameters.AddWithValue("$running", RunStatus.Running.ToString());
        var removed = 0;
        // The runs row goes last: the three statistics deletions find their rows through it, and
        // would match nothing once it was gone.
        foreach (var statement in new[]
                 {
                     "DELETE FROM run_stats WHERE run_id IN (SELECT id FROM runs WHERE status = $running)",
                     "DELETE FROM stat_targets WHERE run_id IN (SELECT id FROM runs WHERE status = $running)",
                     "DELETE FROM destination_space WHERE run_id IN (SELECT id FROM runs WHERE status = $running)",
                     "DELETE FROM runs WHERE status = $running",
                 })
        {
            command.CommandText = statement;
            // Overwritten each time, so the count returned is the last statement's: the runs
            // deleted.
            removed = command.ExecuteNonQuery();
        }
        transaction.Commit();
        return removed;
    }

    /// <summary>Deletes the given runs, with their files and events.</summary>
    public int DeleteRuns(IReadOnlyCollection<long> runIds)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A duplicate id deletes nothing the second time and adds 0, so each run counts once.
        command.CommandText = "DELETE FROM runs WHERE id = $id";
        var id = command.Parameters.Add("$id", SqliteType.Integer);
        var deleted = 0;
        foreach (var runId in runIds)
        {
            id.Value = runId;
            deleted += command.ExecuteNonQuery();
        }
        transaction.Commit();
        return deleted;
    }


    /// <summary>The catalog of one destination, keyed by relative path (case-insensitive).</summary>
    public Dictionary<string, CatalogEntry> GetCatalog(Guid taskId, int target)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // rel_path is COLLATE NOCASE, and the dictionary below is case-insensitive to match.
        command.CommandText = """
            SELECT p.rel_path, c.size, c.mtime, c.hash FROM catalog c JOIN catalog_paths p ON p.id = c.path_id
            WHERE c.task = (SELECT id FROM catalog_tasks WHERE task_id = $task) AND c.target = $target
            """;
        command.Parameters.AddWithValue("$task", taskId.ToString());
        command.Parameters.AddWithValue("$target", target);
        using var reader = command.ExecuteReader();
        var catalog = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            catalog[reader.GetString(0)] = new CatalogEntry(reader.GetInt64(1), FromTicks(reader.GetInt64(2)), ReadHash(reader, 3));
        return catalog;
    }

    /// <summary>The rotating verification order of one destination's catalog: copies never read back since they were made (verified null) first, then those checked longest ago. Returns (relative path, entry, last verified).</summary>
    public List<(string RelativePath, CatalogEntry Entry, DateTime? Verified)> GetVerificationQueue(Guid taskId, int target, int limit)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // In ascending order SQLite puts NULLs first, so never-verified copies lead and then the
        // oldest checks follow. A negative limit returns every row.
        command.CommandText = """
            SELECT p.rel_path, c.size, c.mtime, c.hash, c.verified FROM catalog c JOIN catalog_paths p ON p.id = c.path_id
            WHERE c.task = (SELECT id FROM catalog_tasks WHERE task_id = $task) AND c.target = $target
            ORDER BY c.verified LIMIT $limit
            """;
        command.Parameters.AddWithValue("$task", taskId.ToString());
        command.Parameters.AddWithValue("$target", target);
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = command.ExecuteReader();
        var queue = new List<(string RelativePath, CatalogEntry Entry, DateTime? Verified)>();
        while (reader.Read())
        {
            var entry = new CatalogEntry(reader.GetInt64(1), FromTicks(reader.GetInt64(2)), ReadHash(reader, 3));
            DateTime? verified = reader.IsDBNull(4) ? null : FromTicks(reader.GetInt64(4));
            queue.Add((reader.GetString(0), entry, verified));
        }
        return queue;
    }

    /// <summary>How many copies of one destination have never been read back, and how many it holds in all.</summary>
    public (long Waiting, long Total) CountUnverified(Guid taskId, int target)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COUNT(*) - COUNT(verified), COUNT(*) FROM catalog WHERE task = (SELECT id FROM catalog_tasks WHERE task_id = $task) AND target = $target
            """;
        command.Parameters.AddWithValue("$task", taskId.ToString());
        command.Parameters.AddWithValue("$target", target);
        using var reader = command.ExecuteReader();
        // An aggregate without GROUP BY always yields one row, so an unknown task or position
        // reads (0, 0).
        reader.Read();
        return (reader.GetInt64(0), reader.GetInt64(1));
    }

    /// <summary>Brings a task's catalog into line with the folders it now has. Positions still holding the same folder keep everything. A folder that changed position takes its copies with it. A position whose folder is new either parks the copies of the folder it held at a free position, or starts empty; with <paramref name="inheritFrom"/> it then gets, unverified, a copy of the catalog of the folder named for it. Rows are replaced in one transaction; nothing else in the catalog or history changes.</summary>
    public void AlignCatalog(Guid taskId, IReadOnlyList<string> destinations, IReadOnlyList<string?>? inheritFrom = null)
    {
        // A folder is the same whatever its trailing separators and its letter case are.
        string Key(string path) => path.Trim().TrimEnd('\\', '/').ToUpperInvariant();
        using var connection = Open();
        // All the moves, deletions, copies and the owners rewrite commit together.
        using var transaction = connection.BeginTransaction();
        var task = taskId.ToString();
        // Position to folder key, as last recorded for this task.
        var owners = new Dictionary<int, string>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT target, destination FROM catalog_owners WHERE task_id = $task";
            read.Parameters.AddWithValue("$task", task);
            using var reader = read.ExecuteReader();
            while (reader.Read()) owners[reader.GetInt32(0)] = reader.GetString(1);
        }
        // Positions that hold catalog rows, with or without an owner. Parking must avoid them too.
        var occupied = new HashSet<int>();
        using (var used = connection.CreateCommand())
        {
            used.Transaction = transaction;
            used.CommandText = "SELECT DISTINCT target FROM catalog WHERE task = (SELECT id FROM catalog_tasks WHERE task_id = $task)";
            used.Parameters.AddWithValue("$task", task);
            using var reader = used.ExecuteReader();
            while (reader.Read()) occupied.Add(reader.GetInt32(0));
        }
        var deleted = false;
        // Keys only: the stored owners and the comparisons never see the folders' own spelling.
        var wanted = destinations.Select(Key).ToList();
        var newFolderPositions = new HashSet<int>();

        // Every statement here binds $task, whether it uses it or not.
        void Execute(string sql, params (string Name, object Value)[] values)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$task", task);
            foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
            command.ExecuteNonQuery();
        }
        // Swaps go through position -1: the primary key allows one copy of a path per position.
        void Move(int from, int to) => Execute(
            "UPDATE catalog SET target = $to WHERE task = (SELECT id FROM catalog_tasks WHERE task_id = $task) AND target = $from",
            ("$from", from), ("$to", to));

        // A position no folder held takes its folder as it is, when that folder is held nowhere else.
        for (var i = 0; i < wanted.Count; i++)
            if (!owners.ContainsKey(i) && !owners.ContainsValue(wanted[i])) owners[i] = wanted[i];
        // Runs in order of position. A swap fixes both positions it touches, so a later position
        // finds its folder already in place.
        for (var i = 0; i < wanted.Count; i++)
        {
            if (owners.TryGetValue(i, out var held) && held == wanted[i]) continue;
            // Example: folders A and B at 0 and 1, now listed as B, A. At i = 0, B is found at 1.
            // Rows at 0 go to -1, 1 to 0, and -1 to 1, so A ends at 1. At i = 1 nothing is left to
            // do.
            var elsewhere = owners.Where(o => o.Value == wanted[i]).Select(o => (int?)o.Key).FirstOrDefault();
            if (elsewhere is { } from)
            {
                Move(i, -1);
                Move(from, i);
                Move(-1, from);
                // When i had no folder, the position the wanted one came from is left with none.
                if (owners.TryGetValue(i, out var gone)) owners[from] = gone; else owners.Remove(from);
                owners[i] = wanted[i];
                continue;
            }
            // From here on, position i holds a folder that was not recorded anywhere.
            newFolderPositions.Add(i);
            if (owners.TryGetValue(i, out var self))
            {
                // One past every owned position, every position holding rows, and the last wanted
                // one, so it collides with none. Example: 3 destinations and rows at 0, 1, 2 and 5
                // give 6.
                var parked = owners.Keys.Concat(occupied).Append(wanted.Count - 1).Max() + 1;
                Move(i, parked);
                // The parked rows keep their folder as owner, so if that folder comes back it is
                // found and swapped in.
                owners[parked] = self;
                occupied.Add(parked);
            }
            else
            {
                // Rows at a position no folder owned belong to nothing known, so they go.
                Execute(
                    "DELETE FROM catalog WHERE task = (SELECT id FROM catalog_tasks WHERE task_id = $task) AND target = $target",
                    ("$target", i));
                // Only deletion can leave paths unreferenced. Moves and parking keep every row.
                deleted = true;
            }
            owners[i] = wanted[i];
        }
        // A new folder may start from the catalog of the folder named for it, its copies unverified.
        if (inheritFrom is not null)
            foreach (var position in newFolderPositions)
            {
                // Positions past the end of inheritFrom, or given null, start empty.
                if (position >= inheritFrom.Count || inheritFrom[position] is not { } by) continue;
                var from = Key(by);
                // The source must be a position that currently holds the named folder, other than
                // this position.
                if (owners.Where(o => o.Value == from).Select(o => (int?)o.Key).FirstOrDefault() is not { } source || source == position) continue;
                // The target position was emptied or parked above, so the copies meet no primary
                // key conflict. verified is set to NULL, which puts them first in the rotating
                // verification.
                Execute(
                    """
                    INSERT INTO catalog(path_id, target, task, size, mtime, hash, copied_run_id, verified)
                    SELECT path_id, $to, task, size, mtime, hash, copied_run_id, NULL FROM catalog
                    WHERE task = (SELECT id FROM catalog_tasks WHERE task_id = $task) AND target = $from
                    """,
                    ("$from", source), ("$to", position));
            }
        if (deleted) Execute(DeleteUnusedPaths);
        // The owners are rewritten whole from the dictionary, parked positions included.
        Execute("DELETE FROM catalog_owners WHERE task_id = $task");
        foreach (var (target, destination) in owners)
            Execute("INSERT INTO catalog_owners(task_id, target, destination) VALUES ($task, $target, $destination)",
                ("$target", target), ("$destination", destination));
        transaction.Commit();
    }

    /// <summary>Removes the catalogs the given rotations no longer account for: a drive's catalog (its owner holds '|') that no rotation names among its drives, and a retained rotation's folder catalog once each of its drives has a catalog of its own. Folders are compared trimmed, without trailing separators and in upper case.</summary>
    public void TidyRotationCatalogs(Guid taskId, IReadOnlyCollection<(string Key, IReadOnlyCollection<Guid> Members, bool Retained)> rotations)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var task = taskId.ToString();
        var owners = new Dictionary<int, string>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT target, destination FROM catalog_owners WHERE task_id = $task";
            read.Parameters.AddWithValue("$task", task);
            using var reader = read.ExecuteReader();
            while (reader.Read()) owners[reader.GetInt32(0)] = reader.GetString(1);
        }
        // Both sides go through FolderKey, so case and trailing separators do not matter.
        var known = rotations.Select(r =>
            (Folder: FolderKey(r.Key), Carriers: r.Members.Select(id => FolderKey(RotationDisks.RecordKey(r.Key, id))).ToHashSet(), r.Retained)).ToList();
        var stale = new List<int>();
        foreach (var (target, owner) in owners)
            if (owner.Contains('|'))
            {
                // A drive catalog is stale when no rotation, retained or not, lists it among its
                // drives.
                if (known.All(k => !k.Carriers.Contains(owner))) stale.Add(target);
            }
            else if (known.FirstOrDefault(k => k.Folder == owner) is { Carriers: { Count: > 0 } carriers } rotation
                && rotation.Retained && carriers.All(owners.ContainsValue))
                // Every drive of the retained rotation has its own catalog: the folder's is not needed.
                stale.Add(target);
        // Nothing is stale: the uncommitted transaction is discarded, and nothing was written.
        if (stale.Count == 0) return;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Each stale position loses its rows and its owner in one statement pair.
            command.CommandText = """
                DELETE FROM catalog WHERE task = (SELECT id FROM catalog_tasks WHERE task_id = $task) AND target = $target;
                DELETE FROM catalog_owners WHERE task_id = $task AND target = $target;
                """;
            command.Parameters.AddWithValue("$task", task);
            var target = command.Parameters.Add("$target", SqliteType.Integer);
            foreach (var position in stale)
            {
                target.Value = position;
                command.ExecuteNonQuery();
            }
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Paths only the deleted rows referred to are removed.
            command.CommandText = DeleteUnusedPaths;
            command.Parameters.AddWithValue("$task", task);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>Renames recorded rotation disks, by id: their history columns and, in the figures recorded under the folder and the disk's name, the name part too. One transaction; a disk with nothing recorded is a silent no-op.</summary>
    public void RenameDisks(Guid taskId, IReadOnlyCollection<(Guid DiskId, string Name)> disks)
    {
        // No disks: no connection is opened.
        if (disks.Count == 0) return;
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // In SET, every expression reads the row's old values, so length(disk_name) is the old
        // name's length. The destination's tail of that length is replaced. Example: old name
        // "Blue" (4 characters) renamed "Green" drops the last 4 characters and appends "Green".
        // Rows with no disk name are not touched.
        command.CommandText = """
            UPDATE run_targets SET disk_name = $name
            WHERE disk_id = $disk AND run_id IN (SELECT id FROM runs WHERE task_id = $task);
            UPDATE stat_targets
            SET destination = substr(destination, 1, length(destination) - length(disk_name)) || $name, disk_name = $name
            WHERE task_id = $task AND disk_id = $disk AND disk_name IS NOT NULL;
            UPDATE destination_space
            SET destination = substr(destination, 1, length(destination) - length(disk_name)) || $name, disk_name = $name
            WHERE task_id = $task AND disk_id = $disk AND disk_name IS NOT NULL;
            """;
        command.Parameters.AddWithValue("$task", taskId.ToString());
        var disk = command.Parameters.Add("$disk", SqliteType.Text);
        var name = command.Parameters.Add("$name", SqliteType.Text);
        // Each disk is applied in turn with the same statements, inside the one transaction.
        foreach (var (diskId, newName) in disks)
        {
            disk.Value = diskId.ToString();
            name.Value = newName;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>Deletes the catalogs of one task, with its source size, schedule mark, successes and statistics. The copies on the destinations are untouched. Returns how many catalog entries were deleted.</summary>
    public int DeleteCatalog(Guid taskId)
    {
        using var connection = Open();
        using (var history = connection.CreateCommand())
        {
            // These run outside the transaction below, so they are kept even if the catalog part
            // fails. Runs and their events stay.
            history.CommandText = "DELETE FROM source_sizes WHERE task_id = $task;" +
                                  "DELETE FROM schedule_marks WHERE task_id = $task;" +
                                  "DELETE FROM last_successes WHERE task_id = $task;" +
                                  "DELETE FROM destination_successes WHERE task_id = $task;" +
                                  "DELETE FROM catalog_owners WHERE task_id = $task;" +
                                  "DELETE FROM run_stats WHERE task_id = $task;" +
                                  "DELETE FROM stat_targets WHERE task_id = $task;" +
                                  "DELETE FROM destination_space WHERE task_id = $task;";
            history.Parameters.AddWithValue("$task", taskId.ToString());
            history.ExecuteNonQuery();
        }
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The catalog rows go before catalog_tasks, since their subquery finds the task through
        // it.
        command.CommandText = "DELETE FROM catalog WHERE task = (SELECT id FROM catalog_tasks WHERE task_id = $task)";
        command.Parameters.AddWithValue("$task", taskId.ToString());
        // The count returned is this statement's alone.
        var deleted = command.ExecuteNonQuery();
        // Paths before the task row, for the same reason.
        command.CommandText = "DELETE FROM catalog_paths WHERE task = (SELECT id FROM catalog_tasks WHERE task_id = $task);" +
                              "DELETE FROM catalog_tasks WHERE task_id = $task;";
        command.ExecuteNonQuery();
        transaction.Commit();
        return deleted;
    }

    /// <summary>Deletes all runs of one task (or all runs when <paramref name="taskId"/> is null): the whole history, or the problem runs alone.</summary>
    public int DeleteRuns(Guid? taskId, bool onlyProblems)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The filter text is appended to the DELETE. Files, events and targets of the deleted runs
        // go by cascade, while the statistics tables are not touched.
        command.CommandText = "DELETE FROM runs" + HistoryReader.RunFilter(command, taskId, onlyProblems, null);
        return command.ExecuteNonQuery();
    }

    /// <summary>UTC ISO 8601 with offset, the format of the stored times.</summary>
    internal static string Iso(DateTime utc) => utc.ToUniversalTime().ToString("O");

    /// <summary>A folder as compared: trimmed, without trailing separators, in upper case.</summary>
    internal static string FolderKey(string path) => path.Trim().TrimEnd('\\', '/').ToUpperInvariant();
}
