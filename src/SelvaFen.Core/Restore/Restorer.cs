namespace SelvaFen.Core.Restore;

using System.IO;
using System.Security.AccessControl;

using SelvaFen.Core.Engine;

/// <summary>The restore service: it puts back what a backup point holds, at the original paths or under a chosen folder.</summary>
public static class Restorer
{
    /// <summary>The suffix of the temporary file a copy is written under before it is moved over the target.</summary>
    private const string TempSuffix = ".kbrestore";

    /// <summary>The longest file name the file systems this is written for know.</summary>
    private const int MaxNameLength = 255;

    /// <summary>The failure recorded when a backup file has no origin any more (its source scope was removed from the task).</summary>
    public const string NoOriginalPathCode = "RestoreNoOriginalPath";

    /// <summary>The failure recorded when the restore would write into the backup itself.</summary>
    public const string IntoBackupCode = "RestoreIntoBackup";

    /// <summary>Run a restore end to end on its own task (the I/O is synchronous: its time goes on the thread pool).
    /// <paramref name="ct"/> cancels the restore; its absence runs it to the end.</summary>
    public static async Task<RestoreResult> RunAsync(BackupBrowser browser, RestoreRequest request,
        IProgress<RestoreProgress>? progress = null, CancellationToken ct = default)
    {
        RestorePlan plan;
        // Cancelling while planning returns a cancelled result with nothing written; cancelling
        // during execution is caught inside ExecuteAsync.
        try { plan = await PlanAsync(browser, request, progress, ct); }
        catch (OperationCanceledException) { return new RestoreResult { Cancelled = true }; }
        return await ExecuteAsync(browser, plan, progress, ct);
    }

    /// <summary>Step one: what the restore would write and which target files it would displace.
    /// It creates nothing and changes nothing. It can be cancelled; its absence runs it to the end.</summary>
    public static Task<RestorePlan> PlanAsync(BackupBrowser browser, RestoreRequest request,
        IProgress<RestoreProgress>? progress = null, CancellationToken ct = default)
        => Task.Run(() => browser.Io(() => Plan(browser, request, progress, ct)), ct);

    /// <summary>Step two: put the planned items back. Every file does exactly one thing — written, left because an
    /// identical copy is already there, kept because the policy says so, or failed — and nothing is left behind: a failed copy’s
    /// temporary is taken down. Cancellation stops before the next item; what is already written stays.</summary>
    public static Task<RestoreResult> ExecuteAsync(BackupBrowser browser, RestorePlan plan,
        IProgress<RestoreProgress>? progress = null, CancellationToken ct = default)
        => Task.Run(() => browser.Io(() =>
        {
            var result = new RestoreResult();
            try { Execute(browser, plan, progress, result, ct); }
            catch (OperationCanceledException) { result.Cancelled = true; }
            return result;
        }));

    /// <summary>The plan for <paramref name="request"/>: every item (expanded when it is a directory) at its original
    /// path, or under the chosen folder keeping the relative structure; one line per directory and per file. Nothing is written or created.</summary>
    private static RestorePlan Plan(BackupBrowser browser, RestoreRequest request, IProgress<RestoreProgress>? progress, CancellationToken ct)
    {
        var plan = new RestorePlan(request, new List<(BackupEntry Entry, string? Target)>());

        // Tick at most every 150 ms, the first item at once.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Starting at -1000 makes 0 - (-1000) = 1000, which is at least 150, so the very first
        // entry is reported.
        long lastReport = -1000;

        foreach (var item in request.Items)
        {
            // strip the item's own location: filed under the chosen folder it must land under that folder, not below its old parent's path
            int prefix = item.RelativePath.Length - item.Name.Length;

            // Example: an item at "Docs\Work" named "Work" gives a prefix of 5, so
            // "Docs\Work\a.txt" lands at TargetFolder\Work\a.txt.
            foreach (var entry in browser.Expand([item], request.Point, ct))
            {
                // OriginalPath can give null. The line is still kept, so the failure shows up when
                // the plan is executed.
                var target = request.TargetFolder is null
                    ? BackupBrowser.OriginalPath(request.Task, entry.RelativePath)
                    : Path.Join(request.TargetFolder, entry.RelativePath[prefix..]);

                // a directory with no origin that still holds sources gets no line of its own
                if (target is null && entry.IsDirectory && BackupBrowser.HoldsSources(request.Task, entry.RelativePath))
                    continue;

                plan.Items.Add((entry, target));

                if (!entry.IsDirectory)
                {
                    plan.Files++;
                    // Every planned file counts toward the totals, including ones that end up
                    // identical, kept or failed. Execution counts the same way, so done reaches
                    // the total.
                    plan.Bytes += entry.Length;

                    // a file that is not there yet arrives as new, not clobbered
                    if (target is not null && Existing(entry, target) is { } identical)
                    {
                        if (identical) plan.ExistingIdentical++; else plan.ExistingDifferent++;
                    }
                }

                if (progress is not null && clock.ElapsedMilliseconds - lastReport >= 150)
                {
                    lastReport = clock.ElapsedMilliseconds;
                    // While preparing, nothing is done yet and the totals keep growing as the
                    // expansion goes on.
                    progress.Report(new RestoreProgress(true, 0, plan.Files, 0, plan.Bytes, entry.RelativePath));
                }
            }
        }
        return plan;
    }

    /// <summary>Whether <paramref name="target"/> already holds an identical copy of <paramref name="entry"/>: same size and a last write time within
    /// two seconds; null when nothing is there to compare.</summary>
    private static bool? Existing(BackupEntry entry, string target)
    {
        try
        {
            var info = new FileInfo(target);
            if (!info.Exists) return null;
            return BackupEngine.SameFile(info.Length, info.LastWriteTimeUtc, entry.Length, entry.LastWriteUtc);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;   // not readable: it is left out of the comparison rather than guessed at
        }
    }

    /// <summary>The pass itself: the planned items are put back one by one, each to one outcome. A failed copy's temporary is removed,
    /// so it leaves nothing behind but what the result says.</summary>
    private static void Execute(BackupBrowser browser, RestorePlan plan, IProgress<RestoreProgress>? progress, RestoreResult result, CancellationToken ct)
    {
        var request = plan.Request;
        long done = 0;
        long doneBytes = 0;

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Same -1000 start as in planning: the first item is reported at once.
        long lastReport = -1000;

        foreach (var (entry, target) in plan.Items)
        {
            // Checked only between items, so a file copy already under way finishes.
            ct.ThrowIfCancellationRequested();

            if (target is null)
            {
                result.Failed.Add(new RestoreFailure(entry.RelativePath, NoOriginalPathCode));
            }
            else if (IsInside(target, browser.Destination))
            {
                result.Failed.Add(new RestoreFailure(target, IntoBackupCode));
            }
            else
            {
                try
                {
                    // Creating a directory that already exists is not an error.
                    if (entry.IsDirectory) Directory.CreateDirectory(target);
                    else RestoreFile(entry, target, request, result);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    // a fatal error stops the pass; any other is recorded and the restore goes on
                    string reason = SelvaFen.Core.Engine.ErrorClassifier.Classify(e);
                    result.Failed.Add(new RestoreFailure(target, reason, e.Message));
                    // After the break, the final report below is still sent, and the failed item
                    // is not counted as done.
                    if (SelvaFen.Core.Engine.ErrorClassifier.IsFatal(reason)) { result.StoppedBy = reason; break; }
                }
            }

            // Failures, kept files and identical files all count as done, so done ends equal to
            // plan.Files when nothing stops the pass.
            if (!entry.IsDirectory)
            {
                done++;
                doneBytes += entry.Length;
            }

            if (progress is not null && clock.ElapsedMilliseconds - lastReport >= 150)
            {
                lastReport = clock.ElapsedMilliseconds;
                progress.Report(new RestoreProgress(false, done, plan.Files, doneBytes, plan.Bytes, target ?? entry.RelativePath));
            }
        }

        // one final report so consumers see the terminal state, then the result is complete
        if (progress is not null) progress.Report(new RestoreProgress(false, done, plan.Files, doneBytes, plan.Bytes, ""));
    }

    /// <summary>One file: compared, placed or kept according to the policy, and the restore counted once, whichever it was.</summary>
    private static void RestoreFile(BackupEntry entry, string target, RestoreRequest request, RestoreResult result)
    {
        var policy = request.Existing;
        bool exists = File.Exists(target);
        string? alongside = null;

        // an identical copy ticks the box on its own: nothing moves, so Keep both never gives a second copy of a file already there
        if (exists)
        {
            // Replace rewrites even an identical file. An unreadable target gives null here, which
            // is treated as different.
            if (Existing(entry, target) == true && policy != ExistingFilePolicy.Replace)
            {
                result.Identical++;
                return;
            }
            if (policy == ExistingFilePolicy.Keep)
            {
                result.KeptExisting.Add(target);
                return;
            }
            if (policy == ExistingFilePolicy.KeepBoth)
            {
                // The original stays untouched and is no longer overwritten. If something takes
                // the new name before the move, the move throws and the file is recorded as
                // failed.
                target = alongside = Alongside(target, request.KeepBothSuffix);
                exists = false;
            }
        }

        // Recreates parent folders that are gone from the original location.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // written under a name that cannot be mistaken for an original and is moved into place in one step;
        // at the 255-character limit there is no room for it, so a unique one is made instead
        var temp = Path.GetFileName(target).Length + TempSuffix.Length <= MaxNameLength
            ? target + TempSuffix
            : Path.Join(Path.GetDirectoryName(target), $"~kb{Guid.NewGuid():N}{TempSuffix}");
        // ".kbrestore" is 10 characters. A 245-character name gives 255 and keeps the plain
        // temporary; a 250-character name gives 260 and gets the unique name.
        try
        {
            // A read-only temporary left by an earlier attempt would make the overwriting copy
            // fail.
            ClearReadOnly(temp);
            File.Copy(entry.PhysicalPath, temp, overwrite: true);
            // The copy carries the last write time and the creation time is set here, so a later
            // comparison finds the restored file identical.
            File.SetCreationTimeUtc(temp, entry.CreationUtc);
            if (exists) ClearReadOnly(target);
            // Overwrites only a file that was there at the start; a file that appears in the
            // meantime makes the move throw instead of being replaced.
            File.Move(temp, target, overwrite: exists);
        }
        catch
        {
            // Any exception removes the temporary. Only the four kinds Execute catches become
            // failures; others end the whole pass.
            TryDelete(temp);
            throw;
        }
        // Counted only once the move has succeeded.
        if (alongside is not null) result.SavedAlongside.Add(alongside);
        result.Restored++;
        result.RestoredBytes += entry.Length;
    }

    /// <summary>A name next to <paramref name="path"/> that is still free: the same name with the suffix in brackets inserted before the extension, and a number once
    /// that is taken as well.</summary>
    internal static string Alongside(string path, string suffix)
    {
        string directory = Path.GetDirectoryName(path)!;
        string name = Path.GetFileName(path);

        // a name that is nothing but an extension — ".gitignore" — is not treated as having one: without this the base would be empty
        // and the copy would read " (keep both).gitignore" instead of ".gitignore (keep both)"
        string @base = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        if (@base.Length == 0) { @base = name; extension = ""; }

        // Example with the default suffix: "report.pdf" becomes "report (restored).pdf", then
        // "report (restored 2).pdf". Folders of that name are skipped too.
        for (int i = 1; ; i++)
        {
            string candidate = Path.Join(directory, i == 1 ? $"{@base} ({suffix}){extension}" : $"{@base} ({suffix} {i}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>Read-only is the one attribute that stops a copy from replacing a file, so it is cleared before the copy and the move over it.</summary>
    internal static void ClearReadOnly(string path)
    {
        if (!File.Exists(path)) return;
        var attrs = File.GetAttributes(path);
        // Only the read-only bit is removed; the other attributes stay as they were.
        if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
    }

    /// <summary>Best effort, and failure to remove the temporary is never the error worth a second result entry.</summary>
    internal static void TryDelete(string path)
    {
        try { ClearReadOnly(path); File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or is inside it — case-blind and terminator-blind. Without it a restore into a
    /// folder inside the backup would copy that folder into itself again and again.</summary>
    public static bool IsInside(string path, string folder)
    {
        // Trimming makes "D:\Backup\" equal "D:\Backup". The appended separator stops "D:\Backup2"
        // from matching "D:\Backup".
        string p = Path.GetFullPath(path).TrimEnd('\\'), f = Path.GetFullPath(folder).TrimEnd('\\');
        return p.Equals(f, StringComparison.OrdinalIgnoreCase)
               || p.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase);
    }
}
