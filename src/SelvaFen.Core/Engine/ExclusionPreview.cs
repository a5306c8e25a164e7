using System.Diagnostics;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Engine;

/// <summary>Where a preview stands: the source being counted (1-based) and the running totals.</summary>
public sealed record ExclusionPreviewProgress(int SourceIndex, int SourceCount, string Source, long Files, long Folders);

/// <summary>Folders, files and bytes counted together.</summary>
public readonly record struct PreviewCount(long Folders, long Files, long Bytes)
{
    /// <summary>This count with one more folder, or one more file of <paramref name="size"/> bytes.</summary>
    internal PreviewCount Plus(bool file, long size) =>
        file ? this with { Files = Files + 1, Bytes = Bytes + size } : this with { Folders = Folders + 1 };
}

/// <summary>
/// What a task's exclusions leave out: per source (by the rules and the size limit), per rule
/// (one for each of the task's ExcludeMasks, in order), the files left out as too large, and
/// what the backup takes. <see cref="ErrorCode"/> (an event code) is set when the count
/// stopped on a failure; it then did not succeed.
/// </summary>
public sealed class ExclusionPreviewResult
{
    public bool Succeeded { get; init; }
    public string ErrorCode { get; init; } = "";
    public string? ErrorDetail { get; init; }
    public IReadOnlyList<PreviewCount> PerSource { get; init; } = [];
    public IReadOnlyList<PreviewCount> PerRule { get; init; } = [];
    public ICollection<string> MissingSources { get; init; } = [];
    public PreviewCount LargeFiles { get; init; }
    public PreviewCount Included { get; init; }

    /// <summary>Folders that could not be read, so what they hold was not counted.</summary>
    public long UnreadableFolders { get; init; }
}

/// <summary>
/// Counts what a task's exclusions catch, reading the sources the way its backup does
/// (<see cref="SourceScan"/>); an excluded folder counts with all it holds.
/// </summary>
public static class ExclusionPreview
{
    /// <summary>How often the totals are reported while counting.</summary>
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(250);

    /// <summary>Throws <see cref="OperationCanceledException"/> when cancelled.</summary>
    public static Task<ExclusionPreviewResult> RunAsync(BackupTask task, IReadOnlyList<string> otherDestinations,
        CancellationToken ct, IProgress<ExclusionPreviewProgress>? progress) =>
        Task.Run(() =>
        {
            // There is one count per source and one per rule, indexed by the walk's source index
            // and by entry.Rule.
            var perSource = task.Sources.Select(_ => default(PreviewCount)).ToList();
            // There is one slot for every mask, blank ones included, so the indexes stay those of
            // ExcludeMasks.
            var perRule = task.ExcludeMasks.Select(_ => default(PreviewCount)).ToList();
            PreviewCount large = default, included = default;
            var missing = new List<string>();
            long unreadable = 0, files = 0, folders = 0;
            var sinceReport = Stopwatch.StartNew();
            try
            {
                var count = task.Sources.Count;
                // intoExcluded makes the walk go on inside excluded folders, so everything they
                // hold is counted. starting reports each source as it begins.
                var walk = new SourceScan(task, otherDestinations).WalkSources(ct, intoExcluded: true,
                    starting: (i, source) => progress?.Report(new(i + 1, count, source, files, folders)));
                foreach (var (i, source, entry) in walk)
                {
                    var isFile = entry.Info is FileInfo;
                    // Only a file has a size; folders add nothing to Bytes.
                    var size = isFile ? ((FileInfo)entry.Info).Length : 0;
                    switch (entry.Verdict)
                    {
                        case ScanVerdict.Missing:
                            missing.Add(source);
                            continue;
                        case ScanVerdict.Unreadable:
                            // An unreadable folder is counted only when no rule excluded it (Rule
                            // is -1), so it is one the backup would have read.
                            if (entry.Rule < 0) unreadable++;
                            continue;
                        case ScanVerdict.Excluded:
                            perRule[entry.Rule] = perRule[entry.Rule].Plus(isFile, size);
                            // An excluded entry counts both for its rule and for its source.
                            perSource[i] = perSource[i].Plus(isFile, size);
                            break;
                        // A too-large entry is always counted as a file.
                        case ScanVerdict.TooLarge:
                            large = large.Plus(true, size);
                            perSource[i] = perSource[i].Plus(true, size);
                            break;
                        case ScanVerdict.Included:
                            included = included.Plus(isFile, size);
                            break;
                    }
                    // Missing and unreadable entries skip the running totals through their
                    // continue.
                    if (isFile) files++; else folders++;
                    // Progress is reported at most every 250 ms, not for every entry.
                    if (sinceReport.Elapsed < ReportEvery) continue;
                    progress?.Report(new(i + 1, count, source, files, folders));
                    sinceReport.Restart();
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Cancellation is not caught and reaches the caller. Any other failure ends the
                // count as a result with Succeeded false.
                return new ExclusionPreviewResult { ErrorCode = ErrorClassifier.Classify(e), ErrorDetail = e.Message };
            }
            return new ExclusionPreviewResult
            {
                Succeeded = true, PerSource = perSource, PerRule = perRule, MissingSources = missing,
                LargeFiles = large, Included = included, UnreadableFolders = unreadable,
            };
        }, ct);
}
