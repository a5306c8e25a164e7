using System.Diagnostics;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Engine;

/// <summary>The running totals of a measurement.</summary>
public sealed record SourceMeasureProgress(long Files, long Bytes);

/// <summary>What a task's backup would take from its sources. <paramref name="ErrorCode"/> (an
/// event code) is set when the measuring stopped on a failure; it then did not succeed.</summary>
public sealed record SourceMeasurement(bool Succeeded, long Files, long Bytes, IReadOnlyList<string> MissingSources,
    string? ErrorCode, string? ErrorDetail);

/// <summary>
/// Measures a task's sources the way its backup reads them (<see cref="SourceScan"/>): the
/// files and bytes a backup would take, after the exclusions, the size limit and the cloud
/// policy, without entering other backups.
/// </summary>
public static class SourceMeasurer
{
    /// <summary>How often the totals are reported while counting.</summary>
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(250);

    /// <summary>Throws <see cref="OperationCanceledException"/> when cancelled.</summary>
    public static Task<SourceMeasurement> MeasureAsync(BackupTask task, CancellationToken ct,
        IReadOnlyList<string> otherDestinations, IProgress<SourceMeasureProgress>? progress) =>
        Task.Run(() =>
        {
            long files = 0, bytes = 0;
            var missing = new List<string>();
            var sinceReport = Stopwatch.StartNew();
            try
            {
                // Excluded folders are not entered, just as in a backup.
                foreach (var (_, source, entry) in new SourceScan(task, otherDestinations).WalkSources(ct))
                {
                    // Only a source root can come out Missing, and it then yields nothing more.
                    if (entry.Verdict == ScanVerdict.Missing) missing.Add(source);
                    // Only included files count. Folders, unreadable folders and skipped files add
                    // nothing.
                    if (entry is not { Verdict: ScanVerdict.Included, Info: FileInfo file }) continue;
                    files++;
                    bytes += file.Length;
                    // At most one report every 250 ms between the first and the last.
                    if (sinceReport.Elapsed < ReportEvery) continue;
                    progress?.Report(new(files, bytes));
                    sinceReport.Restart();
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return new SourceMeasurement(false, files, bytes, missing, ErrorClassifier.Classify(e), e.Message);
            }
            // A last report is always sent, so totals held back by the throttle are not lost.
            progress?.Report(new(files, bytes));
            return new SourceMeasurement(true, files, bytes, missing, null, null);
        }, ct);
}
