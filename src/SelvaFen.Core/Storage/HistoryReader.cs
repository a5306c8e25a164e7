using Microsoft.Data.Sqlite;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Storage;

/// <summary>
/// Reads back the history <see cref="RunRecorder"/> writes: the runs, their destinations, events
/// and files, and the marks kept apart from the log (last successes, source sizes).
/// </summary>
public sealed class HistoryReader
{
    /// <summary>The columns of a <see cref="RunSummary"/>, in its order, over the runs table.</summary>
    private const string RunColumns = """
        SELECT id, task_id, task_name, backup_type, started_utc, finished_utc, status, version_folder,
            files_scanned, files_copied, files_unchanged, files_skipped, files_failed, files_deleted,
            files_verified, files_recopied, files_mismatch, bytes_copied, source_bytes,
            (SELECT COUNT(*) FROM run_targets t WHERE t.run_id = runs.id),
            simulated, verification, rotation_checked, rotation_bytes, copy_seconds,
            (SELECT SUM(t.files_copied) FROM run_targets t WHERE t.run_id = runs.id),
            (SELECT SUM(t.bytes_copied) FROM run_targets t WHERE t.run_id = runs.id),
            (SELECT SUM(t.files_failed + t.files_mismatch) FROM run_targets t WHERE t.run_id = runs.id)
        FROM runs
        """;

    /// <summary>
    /// The column order must match the ordinals in ReadTarget. run_id comes first so that each row
    /// can be grouped by its run.
    /// </summary>
    private const string TargetColumns = """
        SELECT run_id, target, destination, status, version_folder,
            files_scanned, files_copied, files_unchanged, files_skipped, files_failed, files_deleted,
            files_verified, files_recopied, files_mismatch, bytes_copied,
            rotation_checked, rotation_bytes, copy_seconds, disk_name
        FROM run_targets
        """;

    private readonly SelvaFenDatabase _database;

    public HistoryReader(SelvaFenDatabase database) => _database = database;

    /// <summary>
    /// The WHERE clause, over the runs table's own columns, that picks the runs of one task (or of
    /// all), the problem runs alone (neither successful nor still running), and those started since a
    /// time. Adds its parameters to <paramref name="command"/>; "" when nothing is filtered.
    /// </summary>
    internal static string RunFilter(SqliteCommand command, Guid? taskId, bool onlyProblems, DateTime? sinceUtc)
    {
        // The conditions are joined with AND. Their parameters go onto the caller's command, so
        // the returned clause only works with that same command.
        var conditions = new List<string>();
        if (taskId is { } task)
        {
            conditions.Add("task_id = $task");
            command.Parameters.AddWithValue("$task", task.ToString());
        }
        if (onlyProblems)
        {
            // Problem runs include warnings, failures and any other status besides these two. The
            // names match the enum names RunRecorder stores with ToString.
            conditions.Add("status NOT IN ($success, $running)");
            command.Parameters.AddWithValue("$success", nameof(RunStatus.Success));
            command.Parameters.AddWithValue("$running", nameof(RunStatus.Running));
        }
        if (sinceUtc is { } since)
        {
            conditions.Add("started_utc >= $since");
            // Both sides use the Iso format, so the text comparison is between strings of the same
            // form.
            command.Parameters.AddWithValue("$since", SelvaFenDatabase.Iso(since));
        }
        // An empty result lets callers append ORDER BY or nothing straight after FROM runs.
        return conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
    }

    /// <summary>One run, or null when there is no such run.</summary>
    public RunSummary? GetRun(long runId) => Query(command =>
    {
        // RunColumns ends with FROM runs, so a WHERE clause can follow it directly.
        command.CommandText = RunColumns + " WHERE id = $id";
        command.Parameters.AddWithValue("$id", runId);
    }, ReadRun).FirstOrDefault();

    /// <summary>The runs the filter picks, newest first, at most <paramref name="limit"/>.</summary>
    public List<RunSummary> GetRuns(Guid? taskId, bool onlyProblems, DateTime? sinceUtc, int limit) => Query(command =>
    {
        // id breaks ties between runs with the same start time, so the order is stable under
        // LIMIT.
        command.CommandText = RunColumns + RunFilter(command, taskId, onlyProblems, sinceUtc)
            + " ORDER BY started_utc DESC, id DESC LIMIT $limit";
        command.Parameters.AddWithValue("$limit", limit);
    }, ReadRun);

    /// <summary>The runs started from <paramref name="fromUtc"/> up to (not including) <paramref name="toUtc"/>,
    /// oldest first; simulations left out.</summary>
    public List<RunSummary> GetRunsBetween(DateTime fromUtc, DateTime toUtc) => Query(command =>
    {
        // The window is half-open, so back-to-back windows never count a run twice.
        command.CommandText = RunColumns
            + " WHERE started_utc >= $from AND started_utc < $to AND simulated = 0 ORDER BY started_utc, id";
        command.Parameters.AddWithValue("$from", SelvaFenDatabase.Iso(fromUtc));
        command.Parameters.AddWithValue("$to", SelvaFenDatabase.Iso(toUtc));
    }, ReadRun);

    /// <summary>How many runs one task (or all) has, or how many of them are problem runs.</summary>
    public long CountRuns(Guid? taskId, bool onlyProblems = false) => Query(command =>
        command.CommandText = "SELECT COUNT(*) FROM runs" + RunFilter(command, taskId, onlyProblems, null),
        reader => reader.GetInt64(0))[0];

    /// <summary>The newest backup of each task, by task id; simulations and verifications left out.</summary>
    public Dictionary<Guid, RunSummary> GetLastRuns() => Query(command =>
        command.CommandText = RunColumns + """
             WHERE id IN (SELECT id FROM (
                SELECT id, ROW_NUMBER() OVER (PARTITION BY task_id ORDER BY started_utc DESC, id DESC) AS n
                FROM runs WHERE simulated = 0 AND verification = 0) WHERE n = 1)
            """, ReadRun).ToDictionary(r => r.TaskId);

    /// <summary>The destinations of one run, in their order.</summary>
    public List<RunTarget> GetTargets(long runId) => GetTargets([runId]).GetValueOrDefault(runId) ?? [];

    /// <summary>The destinations of several runs, by run; a run without any is left out.</summary>
    public Dictionary<long, List<RunTarget>> GetTargets(IReadOnlyCollection<long> runIds)
    {
        var targets = new Dictionary<long, List<RunTarget>>();
        // An empty request returns at once, without opening a connection.
        if (runIds.Count == 0) return targets;
        var rows = Query(command =>
        {
            // json_each unpacks one JSON array parameter, so any number of run ids travels as a
            // single parameter. For example, ids 4 and 9 become "[4,9]".
            command.CommandText = TargetColumns + " WHERE run_id IN (SELECT value FROM json_each($runs)) ORDER BY run_id, target";
            command.Parameters.AddWithValue("$runs", "[" + string.Join(",", runIds) + "]");
        }, ReadTarget);
        // Rows arrive sorted by run_id and then target, so each run's list ends up in target
        // order.
        foreach (var (runId, target) in rows)
        {
            if (!targets.TryGetValue(runId, out var list)) targets[runId] = list = [];
            list.Add(target);
        }
        return targets;
    }

    /// <summary>
    /// A run's events in the order they happened: its problems, and with
    /// <paramref name="includeInfo"/> the informative ones too. With a target, that destination's
    /// events and those about the whole run.
    /// </summary>
    public List<RunEvent> GetEvents(long runId, bool includeInfo = false, int? target = null) => Query(command =>
    {
        // With a target, events whose target is NULL (those about the whole run) are kept too. id
        // orders events that share a timestamp.
        command.CommandText = "SELECT id, time_utc, level, code, path, detail, target FROM run_events WHERE run_id = $run"
            + (includeInfo ? "" : " AND level <> $info")
            + (target is null ? "" : " AND (target = $target OR target IS NULL)")
            + " ORDER BY time_utc, id";
        command.Parameters.AddWithValue("$run", runId);
        // These parameters are only added when the clause that uses them is present.
        if (!includeInfo) command.Parameters.AddWithValue("$info", nameof(EventLevel.Info));
        if (target is { } t) command.Parameters.AddWithValue("$target", t);
    }, reader => new RunEvent(reader.GetInt64(0), SelvaFenDatabase.ParseUtc(reader.GetString(1)),
        Parse(reader.GetString(2), EventLevel.Info), reader.GetString(3), Text(reader, 4), Text(reader, 5),
        reader.IsDBNull(6) ? null : reader.GetInt32(6)));

    /// <summary>
    /// A run's files in the order they were recorded, at most <paramref name="limit"/>: all of them,
    /// or one destination's, or those whose path holds <paramref name="search"/> (any case).
    /// </summary>
    public List<RunFileEntry> GetFiles(long runId, string? search = null, int limit = 1000, int? target = null) => Query(command =>
    {
        // Ordering by id gives the order in which the files were inserted.
        command.CommandText = "SELECT action, rel_path, size, hash, verified, target FROM run_files"
            + FileFilter(command, runId, target, search) + " ORDER BY id LIMIT $limit";
        command.Parameters.AddWithValue("$limit", limit);
    }, reader => new RunFileEntry(Parse(reader.GetString(0), FileAction.Updated), reader.GetString(1),
        reader.GetInt64(2), Text(reader, 3) ?? "", reader.GetInt64(4) != 0, reader.GetInt32(5)));

    /// <summary>How many files <see cref="GetFiles"/> would give without its limit.</summary>
    public long CountFiles(long runId, int? target = null, string? search = null) => Query(command =>
        command.CommandText = "SELECT COUNT(*) FROM run_files" + FileFilter(command, runId, target, search),
        reader => reader.GetInt64(0))[0];

    /// <summary>When each task last finished a backup that succeeded (with or without warnings).</summary>
    public Dictionary<Guid, DateTime> GetLastSuccesses()
    {
        var successes = new Dictionary<Guid, DateTime>();
        // RunRecorder keeps one row per task through its conflict on task_id. The indexer would
        // also tolerate a repeated row, where Add would throw.
        foreach (var (task, finished) in Query(command => command.CommandText = "SELECT task_id, finished_utc FROM last_successes",
                     reader => (Guid.Parse(reader.GetString(0)), SelvaFenDatabase.ParseUtc(reader.GetString(1)))))
            successes[task] = finished;
        return successes;
    }

    /// <summary>When a task last backed up to one destination (a path, or a rotation disk's record key); null if never.</summary>
    public DateTime? GetLastDestinationSuccess(Guid taskId, string destination) => Query(command =>
    {
        // The destination must match exactly. RunRecorder writes both the plain destination and,
        // for a rotation disk, its record key. Both "no row" and a NULL value read back as null.
        command.CommandText = "SELECT finished_utc FROM destination_successes WHERE task_id = $task AND destination = $destination";
        command.Parameters.AddWithValue("$task", taskId.ToString());
        command.Parameters.AddWithValue("$destination", destination);
    }, reader => reader.GetValue(0)).FirstOrDefault() is string finished ? SelvaFenDatabase.ParseUtc(finished) : null;

    /// <summary>The last measured size of each task's sources.</summary>
    public Dictionary<Guid, SourceSize> GetSourceSizes()
    {
        var sizes = new Dictionary<Guid, SourceSize>();
        foreach (var (task, size) in Query(command => command.CommandText = "SELECT task_id, measured_utc, files, bytes FROM source_sizes",
                     reader => (Guid.Parse(reader.GetString(0)), new SourceSize(
                         SelvaFenDatabase.ParseUtc(reader.GetString(1)), reader.GetInt64(2), reader.GetInt64(3)))))
            sizes[task] = size;
        return sizes;
    }

    /// <summary>Runs one query on a connection of its own: <paramref name="prepare"/> sets the command's text and adds its
    /// parameters, <paramref name="map"/> turns each row into an item, in the order the rows come.</summary>
    private List<T> Query<T>(Action<SqliteCommand> prepare, Func<SqliteDataReader, T> map)
    {
        // Every row is mapped into the list before the reader and the connection are disposed, so
        // nothing returned depends on them.
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        prepare(command);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.Add(map(reader));
        return rows;
    }

    /// <summary>The WHERE clause of a run's files: one destination's, and those whose path holds the search text.</summary>
    private static string FileFilter(SqliteCommand command, long runId, int? target, string? search)
    {
        // $run is always added. GetFiles adds $limit to the same command after this.
        command.Parameters.AddWithValue("$run", runId);
        var filter = " WHERE run_id = $run";
        if (target is { } t)
        {
            filter += " AND target = $target";
            command.Parameters.AddWithValue("$target", t);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // SQLite's LIKE ignores case only for ASCII letters.
            filter += " AND rel_path LIKE $search ESCAPE '^'";
            // The caret is doubled first; otherwise the carets added for % and _ would be doubled
            // again. For example, 5%_a^b becomes 5^%^_a^^b. A search of only whitespace applies no
            // filter.
            var escaped = search.Trim().Replace("^", "^^").Replace("%", "^%").Replace("_", "^_");
            command.Parameters.AddWithValue("$search", "%" + escaped + "%");
        }
        return filter;
    }

    /// <summary>
    /// The ordinals follow RunColumns. Column 19 is a COUNT and is never NULL. Columns 25 to 27 are
    /// SUMs that give NULL when a run has no destination rows, so "none recorded" stays distinct
    /// from zero. An unknown stored status reads as Failed.
    /// </summary>
    private static RunSummary ReadRun(SqliteDataReader reader) => new(
        reader.GetInt64(0), Guid.Parse(reader.GetString(1)), reader.GetString(2), reader.GetString(3),
        SelvaFenDatabase.ParseUtc(reader.GetString(4)),
        reader.IsDBNull(5) ? null : SelvaFenDatabase.ParseUtc(reader.GetString(5)),
        Parse(reader.GetString(6), RunStatus.Failed), Text(reader, 7),
        reader.GetInt64(8), reader.GetInt64(9), reader.GetInt64(10), reader.GetInt64(11), reader.GetInt64(12),
        reader.GetInt64(13), reader.GetInt64(14), reader.GetInt64(15), reader.GetInt64(16), reader.GetInt64(17),
        SourceBytes: Number(reader, 18),
        TargetCount: reader.GetInt32(19),
        Simulated: reader.GetInt64(20) != 0,
        Verification: reader.GetInt64(21) != 0,
        RotationChecked: reader.GetInt64(22),
        RotationBytes: reader.GetInt64(23),
        CopySeconds: reader.IsDBNull(24) ? null : reader.GetDouble(24),
        TargetsFilesCopied: Number(reader, 25),
        TargetsBytesCopied: Number(reader, 26),
        TargetsErrors: Number(reader, 27));

    /// <summary>
    /// The ordinals follow TargetColumns. An unknown stored status reads as Failed.
    /// </summary>
    private static (long RunId, RunTarget Target) ReadTarget(SqliteDataReader reader) => (reader.GetInt64(0), new RunTarget(
        reader.GetInt32(1), reader.GetString(2), Parse(reader.GetString(3), RunStatus.Failed), Text(reader, 4),
        reader.GetInt64(5), reader.GetInt64(6), reader.GetInt64(7), reader.GetInt64(8), reader.GetInt64(9),
        reader.GetInt64(10), reader.GetInt64(11), reader.GetInt64(12), reader.GetInt64(13), reader.GetInt64(14),
        reader.GetInt64(15), reader.GetInt64(16), reader.IsDBNull(17) ? null : reader.GetDouble(17),
        Text(reader, 18)));

    /// <summary>A stored name read back as its enum member, or the fallback for a name it does not know.</summary>
    private static T Parse<T>(string value, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(value, out var parsed) ? parsed : fallback;

    private static string? Text(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private static long? Number(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
}
