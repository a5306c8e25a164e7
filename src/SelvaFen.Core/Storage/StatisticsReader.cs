/*
 * Reads run statistics and destination free-space samples from the SQLite database, optionally
 * limited to one task and to rows from a given time on, and returns them oldest first. GetRuns
 * runs two queries on one connection and transaction: it first collects per-target rows into lists
 * keyed by run id, then reads the runs and attaches each run's list. GetRuns and GetSpace both
 * build their WHERE clause with Filter, which also adds the matching parameters to the command it
 * is given.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Storage;

/// <summary>Free and total bytes of a destination at a run start, for the space-warning ETA.</summary>
public sealed record SpaceSample(
    long RunId, Guid TaskId, int Target, string Destination,
    DateTime MeasuredUtc, long Free, long Total)
{
    /// <summary>Bytes in use at the moment of the sample.</summary>
    public long Used => Total - Free;
}

/// <summary>
/// Read-side queries for the statistics tab. Grouping and aggregates are done
/// client-side, so a date range is just a parameterised filter on the joined rows.
/// </summary>
public sealed class StatisticsReader
{
    private readonly SelvaFenDatabase database;

    public StatisticsReader(SelvaFenDatabase database)
    {
        this.database = database;
    }

    /// <summary>
    /// Runs in a time range, oldest first, each with its per-target breakdown. Optionally
    /// limited to one task.
    /// </summary>
    public List<RunStat> GetRuns(Guid? taskId = null, DateTime? sinceUtc = null)
    {
        using var connection = database.Open();
        // Both SELECTs run inside this one transaction, so the target rows and the run rows are
        // read from the same state of the database.
        using var transaction = connection.BeginTransaction(deferred: true);

        var targets = new Dictionary<long, List<TargetStat>>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The filter tests the joined run_stats row, with the "r." prefix on task_id and
            // r.started_utc as the time column. This selects the same runs as the second query, so
            // every target list belongs to a run that is returned.
            command.CommandText = """
                SELECT t.run_id, t.target, t.destination, t.files_copied, t.files_deleted, t.files_failed,
                    t.bytes_copied, t.copy_seconds
                FROM stat_targets t JOIN run_stats r ON r.run_id = t.run_id
                """ + Filter(command, taskId, sinceUtc, "r.started_utc", prefix: "r.") + " ORDER BY t.run_id, t.target";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var runId = reader.GetInt64(0);
                // Rows arrive ordered by run_id and then target, so each run's list is built in
                // target order.
                if (!targets.TryGetValue(runId, out var list))
                    targets[runId] = list = new List<TargetStat>();
                list.Add(new TargetStat(
                    reader.GetInt32(1),
                    reader.GetString(2),
                    reader.GetInt64(3),
                    reader.GetInt64(4),
                    reader.GetInt64(5),
                    reader.GetInt64(6),
                    reader.IsDBNull(7) ? null : reader.GetDouble(7)));
            }
        }

        var runs = new List<RunStat>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT run_id, task_id, task_name, started_utc, finished_utc, status, files_copied, files_deleted,
                    files_failed, bytes_copied, source_files, source_bytes, copy_seconds
                FROM run_stats
                """ + Filter(command, taskId, sinceUtc, "started_utc") + " ORDER BY started_utc, run_id";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var runId = reader.GetInt64(0);
                // A status text that does not parse as a RunStatus becomes Failed. A run with no
                // target rows gets null from GetValueOrDefault rather than an empty list.
                runs.Add(new RunStat(
                    runId,
                    Guid.Parse(reader.GetString(1)),
                    reader.GetString(2),
                    SelvaFenDatabase.ParseUtc(reader.GetString(3)),
                    reader.IsDBNull(4) ? null : SelvaFenDatabase.ParseUtc(reader.GetString(4)),
                    Enum.TryParse<RunStatus>(reader.GetString(5), out var status) ? status : RunStatus.Failed,
                    reader.GetInt64(6),
                    reader.GetInt64(7),
                    reader.GetInt64(8),
                    reader.GetInt64(9),
                    reader.IsDBNull(10) ? null : reader.GetInt64(10),
                    reader.IsDBNull(11) ? null : reader.GetInt64(11),
                    reader.IsDBNull(12) ? null : reader.GetDouble(12),
                    targets.GetValueOrDefault(runId)));
            }
        }
        return runs;
    }

    /// <summary>
    /// Free-space samples over a time range, oldest first. Optionally limited to one task.
    /// Empty when nothing has been recorded yet.
    /// </summary>
    public List<SpaceSample> GetSpace(Guid? taskId = null, DateTime? sinceUtc = null)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // A single query needs no transaction. Samples with the same measured_utc are ordered by
        // run and then target.
        command.CommandText = """
            SELECT run_id, task_id, target, destination, measured_utc, free_bytes, total_bytes
            FROM destination_space
            """ + Filter(command, taskId, sinceUtc, "measured_utc") + " ORDER BY measured_utc, run_id, target";
        using var reader = command.ExecuteReader();
        var samples = new List<SpaceSample>();
        while (reader.Read())
        {
            samples.Add(new SpaceSample(
                reader.GetInt64(0),
                Guid.Parse(reader.GetString(1)),
                reader.GetInt32(2),
                reader.GetString(3),
                SelvaFenDatabase.ParseUtc(reader.GetString(4)),
                reader.GetInt64(5),
                reader.GetInt64(6)));
        }
        // The list is empty when no sample matches the filter.
        return samples;
    }

    /// <summary>
    /// Filter must be called on the command that will run the returned text, because it adds the
    /// $task and $since parameters to that command. For example, taskId set, sinceUtc null and
    /// prefix "r." give " WHERE r.task_id = $task". Both set with no prefix give " WHERE task_id =
    /// $task AND started_utc &gt;= $since". Neither set gives "" and adds no parameters.
    /// </summary>
    private static string Filter(SqliteCommand command, Guid? taskId, DateTime? sinceUtc, string timeColumn, string prefix = "")
    {
        var clauses = new List<string>();
        if (taskId != null)
        {
            clauses.Add(prefix + "task_id = $task");
            command.Parameters.AddWithValue("$task", taskId.Value.ToString());
        }
        if (sinceUtc != null)
        {
            clauses.Add(timeColumn + " >= $since");
            // The time is passed in the text form produced by SelvaFenDatabase.Iso, the same
            // helper family whose ParseUtc reads these columns back.
            command.Parameters.AddWithValue("$since", SelvaFenDatabase.Iso(sinceUtc.Value));
        }
        return clauses.Count == 0 ? "" : " WHERE " + string.Join(" AND ", clauses);
    }
}
