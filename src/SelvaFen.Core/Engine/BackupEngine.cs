using System.Diagnostics;
using System.Security.Cryptography;
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Restore;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Engine;

/// <summary>
/// Runs one backup of a task: it opens each destination, reads the sources, compares them with
/// what each destination holds, and copies what changed into D\SelvaFen-Current, moving the
/// copies it replaces or deletes into D\SelvaFen-Versions\&lt;run&gt; when the task keeps versions.
/// Everything it does goes into the history through a <see cref="RunRecorder"/>, and the run is
/// always closed there with a final status, whatever happens.
/// </summary>
public sealed class BackupEngine
{
    internal const string CurrentFolder = "SelvaFen-Current";
    internal const string VersionsFolder = "SelvaFen-Versions";

    /// <summary>Where new copies are written before they are moved into place, beside Current
    /// so the move stays on one volume and a half-written copy never shows in the backup.</summary>
    internal const string TempFolder = "SelvaFen-Temp";

    /// <summary>The copy of the program's configuration on each destination.</summary>
    internal const string ConfigCopyName = "SelvaFen-Configuration.selvafen";

    /// <summary>How long a destination that is not there yet is waited for.</summary>
    private static readonly TimeSpan DestinationWait = TimeSpan.FromMinutes(1);

    /// <summary>Write times this close count as the same (FAT keeps only every other second).</summary>
    private static readonly TimeSpan TimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>Below this share of the volume free after the copy, the destination is running low.</summary>
    private const int LowSpacePercent = 5;

    /// <summary>Paths from this length on are beyond what many Windows programs open.</summary>
    private const int LongPath = 260;

    private const int BufferSize = 1 << 20;

    /// <summary>How the version folders are listed for pruning: every one, and a root that cannot
    /// be read is an error.</summary>
    private static readonly EnumerationOptions VersionListing = new()
        { IgnoreInaccessible = false, AttributesToSkip = FileAttributes.None };

    private readonly SelvaFenDatabase _database;

    public BackupEngine(SelvaFenDatabase database) => _database = database;

    /// <summary>The destinations of the other tasks; the scan does not enter them.</summary>
    public List<string> OtherTaskDestinations { get; init; } = [];

    /// <summary>Plan and check the sources and every destination, write nothing.</summary>
    public bool Simulate { get; init; }

    /// <summary>Check the existing backups instead of copying.</summary>
    public bool VerifyBackup { get; init; }

    /// <summary>Writes the configuration export to a temporary file and returns its path; the
    /// engine copies it to the destinations and deletes it. Null when no copy is wanted.</summary>
    public Func<string>? PrepareConfigCopy { get; init; }

    /// <summary>The configuration export holds the history, so it is made once this run is
    /// recorded in full.</summary>
    public bool ConfigCopyWithHistory { get; init; }

    public Task<RunResult> RunAsync(BackupTask task, IProgress<BackupProgress> progress, CancellationToken ct,
        RunTrigger? trigger) =>
        Task.Run(() => new Run(this, task, progress, ct, trigger).Execute(), CancellationToken.None);

    /// <summary>Whether two files are the same by size and write time, the write times counting
    /// as the same within <see cref="TimeTolerance"/>: how a backup tells an unchanged file and a
    /// restore an identical one.</summary>
    internal static bool SameFile(long size, DateTime writeUtc, long otherSize, DateTime otherWriteUtc) =>
        size == otherSize && (writeUtc - otherWriteUtc).Duration() <= TimeTolerance;

    /// <summary>The path on disk of a relative path of the backup, whose steps are separated by \.</summary>
    internal static string OnDisk(string root, string relative) =>
        Path.Join(root, Path.DirectorySeparatorChar == '\\' ? relative : relative.Replace('\\', Path.DirectorySeparatorChar));

    /// <summary>A path on disk below <paramref name="root"/> as a relative path of the backup.</summary>
    internal static string Relative(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        return Path.DirectorySeparatorChar == '\\' ? relative : relative.Replace(Path.DirectorySeparatorChar, '\\');
    }

    /// <summary>One file of the sources that the backup takes.</summary>
    private sealed record SourceFile(string Relative, string ReadPath, string SourcePath, long Size, DateTime WriteUtc);

    /// <summary>A file the destination holds, by its catalog or by the disk.</summary>
    private sealed record Held(long Size, DateTime WriteUtc, string? Hash);

    /// <summary>A copy this run put in place: what was read from the source, and its hash.</summary>
    private sealed record CopiedFile(SourceFile File, FileAction Action, long Size, DateTime WriteUtc, string Hash);

    /// <summary>An action before the backup failed and was set to stop the task.</summary>
    private sealed class StoppedByAction : Exception;

    /// <summary>What the scan found: the files to back up, the folders they sit in, and what the
    /// backup must keep although nothing is copied for it.</summary>
    private sealed class ScanResult
    {
        public List<SourceFile> Files { get; } = [];
        public HashSet<string> Folders { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Files left out by the size limit (true) or as online-only (false): a copy
        /// already in the backup stays there.</summary>
        public Dictionary<string, (string SourcePath, bool Large)> Kept { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Folders of the backup that could not be read in the sources (or whose source
        /// is missing, then true): nothing under them is deleted.</summary>
        public Dictionary<string, bool> Untouchable { get; } = new(StringComparer.OrdinalIgnoreCase);

        public long Bytes { get; set; }

        /// <summary>The untouchable folder holding a relative path, if any.</summary>
        public bool? UntouchableAt(string relative)
        {
            foreach (var (folder, missing) in Untouchable)
                if (relative.Equals(folder, StringComparison.OrdinalIgnoreCase)
                    || relative.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                    return missing;
            return null;
        }
    }

    /// <summary>One active destination of the run.</summary>
    private sealed class Target(int index, BackupDestination destination)
    {
        public int Index { get; } = index;
        public BackupDestination Destination { get; } = destination;
        public string Path { get; } = destination.Path.Trim();
        public string CurrentRoot => System.IO.Path.Combine(Path, CurrentFolder);
        public string VersionsRoot => System.IO.Path.Combine(Path, VersionsFolder);
        public RunCounters Counters { get; set; } = new();
        public NetworkLogon? Logon { get; set; }
        public RotationDisk? Disk { get; set; }
        public string? VersionFolder { get; set; }
        public (long Free, long Total)? Space { get; set; }

        /// <summary>Failed or Skipped once decided; null while the destination is usable.</summary>
        public RunStatus? Outcome { get; set; }

        /// <summary>Whether its backup went through to the end (successfully or not).</summary>
        public bool Finished { get; set; }

        /// <summary>The most serious event written for this destination.</summary>
        public EventLevel? Worst { get; set; }

        /// <summary>The relative paths this run copied into Current.</summary>
        public HashSet<string> Written { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The folders this run made on the destination (see <c>MakeOnce</c>).</summary>
        public HashSet<string> Made { get; } = new(StringComparer.Ordinal);

        /// <summary>This run's copies that wait for the check after the copy before they are
        /// recorded, by relative path.</summary>
        public Dictionary<string, CopiedFile> Unchecked { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The catalog position key: the folder, or the attached rotation disk's key.</summary>
        public string Key => Disk is { } disk ? RotationDisks.RecordKey(Path, disk.Id) : Path;

        public bool Usable => Outcome is null;

        /// <summary>Disk work for this destination, under its network logon if it has one.</summary>
        public T Io<T>(Func<T> work) => Logon is { } logon ? logon.Run(work) : work();

        public void Io(Action work) => Io(() => { work(); return 0; });
    }

    /// <summary>What the comparison decided for one destination.</summary>
    private sealed class Plan
    {
        public List<(SourceFile File, FileAction Action)> Copies { get; } = [];
        public List<(string Relative, Held Held)> Deletions { get; } = [];

        /// <summary>Unchanged files the catalog does not know yet: their copies are read to
        /// catalog them.</summary>
        public List<SourceFile> Adopt { get; } = [];

        /// <summary>Catalog rows for copies that are gone from the destination and the sources.</summary>
        public List<string> Forget { get; } = [];

        public long CopyBytes => Copies.Sum(c => c.File.Size);
    }

    /// <summary>The work of one run.</summary>
    private sealed class Run(BackupEngine engine, BackupTask task, IProgress<BackupProgress> progress,
        CancellationToken ct, RunTrigger? trigger)
    {
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        private readonly List<Target> _targets = task.ActiveDestinations().Select((d, i) => new Target(i, d)).ToList();
        private readonly BitLockerDrives _bitLocker = new();
        private readonly Lock _gate = new();
        private readonly Stopwatch _sinceReport = Stopwatch.StartNew();
        private RunRecorder _recorder = null!;
        private EventLevel? _worst;

        private bool Simulate => engine.Simulate;

        public RunResult Execute()
        {
            using var recorder = new RunRecorder(engine._database, task, _startedUtc,
                simulated: engine.Simulate, verification: engine.VerifyBackup);
            _recorder = recorder;
            Log(EventLevel.Info, engine.Simulate ? "SimulatedRun"
                : engine.VerifyBackup ? "VerificationRun"
                : trigger is { CatchUp: true } ? "MissedRun"
                : trigger is not null ? "ScheduledRun"
                : "RunStarted");

            RunStatus? ended = null;
            ShadowCopies? shadows = null;
            var stopped = new StoppedServices();
            try
            {
                if (!Simulate) RunActionsBefore(stopped);
                OpenDestinations();
                if (!Simulate) AlignCatalogs();
                if (task.UseShadowCopy && !Simulate)
                    shadows = new ShadowCopies(ShadowCopies.ListFile(engine._database));
                var scan = ScanSources(shadows);
                foreach (var target in _targets)
                    if (engine.VerifyBackup) CheckBackup(target, scan);
                    else if (target.Usable) BackUp(target, scan);
            }
            catch (StoppedByAction)
            {
                ended = RunStatus.Failed;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                Log(EventLevel.Info, "Cancelled");
                ended = RunStatus.Cancelled;
            }
            catch (Exception e)
            {
                Log(EventLevel.Error, "UnexpectedError", null, e.Message);
                ended = RunStatus.Failed;
            }
            finally
            {
                shadows?.Dispose();
                CloseDestinations();
            }

            // A destination the run did not get through ends as the run did.
            var targets = _targets.Select(t => new TargetResult(t.Index, t.Destination.Path,
                t.Outcome ?? (t.Finished || ended is null ? StatusOf(t.Worst, t.Counters) : ended.Value),
                t.Counters, t.VersionFolder, t.Space, t.Disk)).ToList();
            var status = ended ?? Overall(targets);
            if (!Simulate && !RunActionsAfter(status, stopped) && status == RunStatus.Success) status = RunStatus.Warning;

            Log(EventLevel.Info, "RunFinished");
            var main = _targets[0];
            var finishedUtc = DateTime.UtcNow;
            recorder.Finish(status, main.Counters, finishedUtc, main.VersionFolder, targets);

            if (engine.PrepareConfigCopy is { } prepare && ended is null)
                SaveConfiguration(prepare);

            Report(BackupPhase.Completed, 0, 0, 0, 0, "", main, force: true);
            return new RunResult(recorder.RunId, status, _startedUtc, finishedUtc, main.Counters, main.VersionFolder, targets);
        }

        // ── events and progress ──

        private void Log(EventLevel level, string code, string? path = null, string? detail = null, Target? target = null)
        {
            _recorder.Event(level, code, path, detail, target?.Index);
            lock (_gate)
            {
                if (target is null) _worst = Max(_worst, level);
                else target.Worst = Max(target.Worst, level);
            }
        }

        private static EventLevel Max(EventLevel? a, EventLevel b) => a is { } known && known > b ? known : b;

        private static RunStatus StatusOf(EventLevel? worst, RunCounters counters) =>
            worst >= EventLevel.Warning || counters.FilesFailed > 0 ? RunStatus.Warning : RunStatus.Success;

        /// <summary>Failed when no destination was backed up; Warning when something went wrong
        /// on the way; Success otherwise.</summary>
        private RunStatus Overall(List<TargetResult> targets)
        {
            var tried = targets.Where(t => t.Status != RunStatus.Skipped).ToList();
            if (tried.All(t => t.Status == RunStatus.Failed)) return RunStatus.Failed;
            return tried.Any(t => t.Status != RunStatus.Success) || _worst >= EventLevel.Warning
                ? RunStatus.Warning : RunStatus.Success;
        }

        /// <summary>Reports progress; while files stream by, at most a few times a second.</summary>
        private void Report(BackupPhase phase, long filesDone, long filesTotal, long bytesDone, long bytesTotal,
            string current, Target? target, string? destination = null, bool force = true)
        {
            lock (_gate)
            {
                if (!force && _sinceReport.ElapsedMilliseconds < 200) return;
                _sinceReport.Restart();
            }
            progress.Report(new BackupProgress(phase, filesDone, filesTotal, bytesDone, bytesTotal, current,
                target?.Index ?? 0, _targets.Count, destination));
        }

        // ── destinations ──

        /// <summary>Makes every destination usable or decides it is not: network logon,
        /// BitLocker, waiting for it, and which rotation disk is attached.</summary>
        private void OpenDestinations()
        {
            foreach (var target in _targets)
            {
                ct.ThrowIfCancellationRequested();
                if (target.Path.Length == 0)
                {
                    Fail(target, "DestinationUnavailable");
                    continue;
                }

                try
                {
                    target.Logon = NetworkLogon.For(task, target.Destination);
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    var code = ErrorClassifier.Classify(e);
                    Fail(target, code is "NetworkCredentialsRejected" or "NetworkPathNotFound" ? code : "NetworkError", e.Message);
                    continue;
                }

                var unlock = task.BitLockerFor(target.Destination.Path);
                if (unlock.Enabled && _bitLocker.Open(target.Path, unlock) is { } opening)
                {
                    var level = !opening.Usable ? EventLevel.Error
                        : opening.Code == "BitLockerUnsupported" ? EventLevel.Warning : EventLevel.Info;
                    Log(level, opening.Code, target.Path, opening.Detail, target);
                    if (!opening.Usable)
                    {
                        target.Outcome = RunStatus.Failed;
                        continue;
                    }
                }

                if (!IsReady(target))
                {
                    if (target.Index > 0 && target.Destination.Optional)
                    {
                        SkipOptional(target);
                        continue;
                    }
                    if (!WaitFor(target)) continue;
                }

                if (target.Destination.Rotation) IdentifyDisk(target);
            }
        }

        private void Fail(Target target, string code, string? detail = null)
        {
            Log(EventLevel.Error, code, target.Path, detail, target);
            target.Outcome = RunStatus.Failed;
        }

        /// <summary>The destination folder is there, or can be made in a folder that is.</summary>
        private static bool IsReady(Target target) => target.Io(() =>
        {
            try
            {
                return Directory.Exists(target.Path)
                    || Path.GetDirectoryName(Path.GetFullPath(target.Path)) is { } parent && Directory.Exists(parent);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                          or NotSupportedException)
            {
                return false;
            }
        });

        private void SkipOptional(Target target)
        {
            Log(EventLevel.Info, "OptionalDestinationSkipped", target.Path, null, target);
            target.Outcome = RunStatus.Skipped;
            var last = new HistoryReader(engine._database).GetLastDestinationSuccess(task.Id, target.Destination.Path);
            var elapsed = OptionalDestinations.Elapsed(target.Destination, last, DateTime.UtcNow);
            if (OptionalDestinations.IsLate(target.Destination, elapsed))
                Log(EventLevel.Warning, "OptionalDestinationStale", target.Path,
                    ((int)elapsed!.Value.TotalDays).ToString(), target);
        }

        /// <summary>Waits a while for a destination that is not there (a disk spinning up, a
        /// share waking); false when it never came.</summary>
        private bool WaitFor(Target target)
        {
            Log(EventLevel.Warning, "DestinationNotReady", target.Path, null, target);
            Report(BackupPhase.WaitingDestination, 0, 0, 0, 0, target.Path, target);
            var waited = Stopwatch.StartNew();
            while (waited.Elapsed < DestinationWait)
            {
                ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(2));
                ct.ThrowIfCancellationRequested();
                if (IsReady(target))
                {
                    Log(EventLevel.Info, "DestinationReady", target.Path, null, target);
                    return true;
                }
            }
            Fail(target, "DestinationUnavailable");
            return false;
        }

        /// <summary>Which disk of the rotation is attached; a disk that is not one of the task's
        /// own is not written to.</summary>
        private void IdentifyDisk(Target target)
        {
            DiskFile? file;
            bool damaged;
            try
            {
                (file, damaged) = target.Io(() => RotationDisks.Read(target.Path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                          or NotSupportedException)
            {
                Fail(target, "RotationDiskDamaged", e.Message);
                return;
            }

            if (damaged) { Fail(target, "RotationDiskDamaged"); return; }
            if (file is null) { Fail(target, "RotationDiskNotRegistered"); return; }
            if (file.TaskId != task.Id) { Fail(target, "RotationDiskOtherTask", file.Name); return; }
            if (target.Destination.DiskWithId(file.DiskId) is not { } disk) { Fail(target, "RotationDiskUnknown", file.Name); return; }

            target.Disk = disk;
            Log(EventLevel.Info, "RotationDiskFound", target.Path, disk.Name, target);
            var serial = target.Io(() => RotationDisks.VolumeSerialOf(target.Path));
            if (serial.Length > 0 && disk.VolumeSerial.Length > 0
                && !serial.Equals(disk.VolumeSerial, StringComparison.OrdinalIgnoreCase))
                Log(EventLevel.Warning, "RotationDiskSerialChanged", target.Path, disk.Name, target);

            var states = RotationDiskStates.For(task, target.Index, target.Destination,
                new HistoryReader(engine._database), DateTime.UtcNow);
            foreach (var other in states.Where(s => s.Disk.Id != disk.Id && s.Late))
                Log(EventLevel.Warning, "RotationDiskStale", target.Path, other.Disk.Name, target);
        }

        /// <summary>Gives each destination position its own catalog: the folder's, or the
        /// attached rotation disk's.</summary>
        private void AlignCatalogs()
        {
            engine._database.AlignCatalog(task.Id, _targets.Select(t => t.Key).ToList());
            engine._database.TidyRotationCatalogs(task.Id, _targets.Where(t => t.Destination.Rotation)
                .Select(t => (t.Destination.Path, (IReadOnlyCollection<Guid>)t.Destination.Disks.Select(d => d.Id).ToList(), true))
                .ToList());
        }

        /// <summary>Locks the BitLocker drives the run opened and lets go of the network logons.</summary>
        private void CloseDestinations()
        {
            foreach (var (drive, error) in _bitLocker.LockAll())
            {
                if (error is null) Log(EventLevel.Info, "BitLockerRelocked", drive);
                else Log(EventLevel.Warning, "BitLockerRelockFailed", drive, error);
            }
            foreach (var target in _targets) target.Logon?.Dispose();
        }

        // ── scan ──

        /// <summary>Reads every source, each into its mirror folder, and decides what the backup takes.</summary>
        private ScanResult ScanSources(ShadowCopies? shadows)
        {
            var scan = new ScanResult();
            var walk = new SourceScan(task, engine.OtherTaskDestinations);
            Report(BackupPhase.Scanning, 0, 0, 0, 0, "", null);

            // With shadow copies a source is read from a snapshot of its volume, when one can be made.
            Func<string, string>? readRootOf = shadows is null ? null : root =>
            {
                try
                {
                    var (readRoot, created) = shadows.Map(root);
                    if (created) Log(EventLevel.Info, "ShadowCopyCreated", Path.GetPathRoot(root));
                    Log(EventLevel.Info, "ShadowCopyUsed", root);
                    return readRoot;
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Log(EventLevel.Warning, "ShadowCopyFailed", root, e.Message);
                    return root;
                }
            };

            foreach (var (_, source, entry) in walk.WalkSources(ct, readRootOf: readRootOf))
            {
                var original = entry.Original;
                switch (entry.Verdict)
                {
                    case ScanVerdict.Missing:
                        Log(EventLevel.Error, "SourceMissing", source);
                        scan.Untouchable[entry.Relative] = true;
                        break;
                    case ScanVerdict.Unreadable:
                        var code = ErrorClassifier.Classify(entry.Error!);
                        Log(EventLevel.Warning, code is "AccessDenied" or "PathTooLong" ? code : "ReadError", original, entry.Error!.Message);
                        scan.Untouchable[entry.Relative] = false;
                        break;
                    case ScanVerdict.OtherBackup:
                        Log(EventLevel.Note, "OtherBackupSkipped", original);
                        break;
                    case ScanVerdict.Link:
                        Log(EventLevel.Note, "LinkSkipped", original);
                        if (entry.Info is FileInfo) SkippedEverywhere();
                        break;
                    case ScanVerdict.CloudOnly:
                        Log(EventLevel.Note, "CloudFileSkipped", original);
                        scan.Kept[entry.Relative] = (original, false);
                        SkippedEverywhere();
                        break;
                    case ScanVerdict.TooLarge:
                        Log(EventLevel.Note, "LargeFileSkipped", original);
                        scan.Kept[entry.Relative] = (original, true);
                        SkippedEverywhere();
                        break;
                    case ScanVerdict.Included when entry.Info is DirectoryInfo:
                        scan.Folders.Add(entry.Relative);
                        break;
                    case ScanVerdict.Included:
                        var file = (FileInfo)entry.Info;
                        scan.Files.Add(new SourceFile(entry.Relative, file.FullName, original, file.Length, file.LastWriteTimeUtc));
                        scan.Bytes += file.Length;
                        foreach (var target in _targets) target.Counters.AddScanned();
                        Report(BackupPhase.Scanning, scan.Files.Count, 0, scan.Bytes, 0, original, null, force: false);
                        break;
                }
            }

            foreach (var target in _targets) target.Counters.SourceBytes = scan.Bytes;
            _recorder.SourceMeasured(scan.Files.Count, scan.Bytes);
            Report(BackupPhase.Scanned, 0, scan.Files.Count, 0, scan.Bytes, "", null);
            return scan;
        }

        private void SkippedEverywhere()
        {
            foreach (var target in _targets) target.Counters.AddSkipped();
        }

        // ── one destination ──

        private void BackUp(Target target, ScanResult scan)
        {
            Report(BackupPhase.Comparing, 0, 0, 0, 0, "", target, target.Path);
            Report(BackupPhase.Awaiting, 0, 0, 0, 0, "", target, target.Path);
            Plan plan;
            try
            {
                plan = target.Io(() => Compare(target, scan));
                target.Io(() => CheckSpace(target, plan));
                if (!target.Usable) return;
                if (!Simulate) target.Io(() => Directory.CreateDirectory(target.CurrentRoot));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Fail(target, ErrorClassifier.Classify(e), e.Message);
                return;
            }

            var clock = Stopwatch.StartNew();
            try
            {
                if (Simulate) Count(target, plan);
                else Copy(target, scan, plan);
                target.Counters.CopySeconds = clock.Elapsed.TotalSeconds;
                if (!Simulate && target.Usable)
                {
                    if (task.Verify != VerifyMode.None) CheckCopies(target);
                    if (task.RotatingVerify) CheckOlderCopies(target, scan);
                    Cleanup(target);
                }
            }
            finally
            {
                RecordUnchecked(target);
            }
            target.Finished = true;

            if (!Simulate)
            {
                try
                {
                    target.Space = target.Io(() => SpaceOf(target.Path));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    target.Space = null;
                }
                if (target.Space is { } space && space.Total > 0 && space.Free * 100 < space.Total * LowSpacePercent)
                    Log(EventLevel.Warning, "LowDiskSpace", target.Path, null, target);
            }
        }

        /// <summary>What to copy and delete: an incremental run trusts the catalog; a full run,
        /// or a destination with no catalog yet, looks at the copies themselves.</summary>
        private Plan Compare(Target target, ScanResult scan)
        {
            var plan = new Plan();
            var catalog = engine._database.GetCatalog(task.Id, target.Index);
            var byDisk = task.Type == BackupType.Full || catalog.Count == 0;
            var held = byDisk
                ? OnDestination(target)
                : catalog.ToDictionary(c => c.Key, c => new Held(c.Value.Size, c.Value.LastWriteUtc, c.Value.Hash),
                    StringComparer.OrdinalIgnoreCase);

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in scan.Files)
            {
                seen.Add(file.Relative);
                if (held.TryGetValue(file.Relative, out var copy) && SameFile(copy.Size, copy.WriteUtc, file.Size, file.WriteUtc))
                {
                    target.Counters.AddUnchanged();
                    if (byDisk && (!catalog.TryGetValue(file.Relative, out var known) || known.Hash is null
                                   || !SameFile(known.Size, known.LastWriteUtc, file.Size, file.WriteUtc)))
                        plan.Adopt.Add(file);
                    continue;
                }
                plan.Copies.Add((file, copy is null ? FileAction.New : FileAction.Updated));
            }

            var deletions = new List<(string, Held)>();
            var blockedBySource = false;
            foreach (var (relative, copy) in held)
            {
                if (seen.Contains(relative)) continue;
                if (scan.Kept.TryGetValue(relative, out var kept))
                {
                    if (kept.Large) Log(EventLevel.Note, "LargeFileLeftBackup", kept.SourcePath, null, target);
                    continue;
                }
                if (scan.UntouchableAt(relative) is { } missingSource)
                {
                    blockedBySource |= missingSource;
                    continue;
                }
                deletions.Add((relative, copy));
            }
            if (byDisk)
                plan.Forget.AddRange(catalog.Keys.Where(k => !held.ContainsKey(k) && !seen.Contains(k)));

            if (blockedBySource && task.AppliesDeletions())
                Log(EventLevel.Warning, "DeletionsSkipped", target.Path, null, target);
            if (!task.AppliesDeletions() || deletions.Count == 0) return plan;

            // A run that would empty much of the backup at once is more likely a source gone
            // wrong than a wish: it waits for the user's word.
            if (task.MassDeletionGuard && !task.AllowMassDeletionOnce
                && deletions.Count * 100L >= Math.Clamp(task.MassDeletionPercent, 1, 100) * (long)held.Count)
            {
                Log(EventLevel.Warning, "MassDeletionBlocked", target.Path, $"{deletions.Count}/{held.Count}", target);
                return plan;
            }
            plan.Deletions.AddRange(deletions);
            return plan;
        }

        /// <summary>The copies in the destination's Current folder.</summary>
        private static Dictionary<string, Held> OnDestination(Target target)
        {
            var found = new Dictionary<string, Held>(StringComparer.OrdinalIgnoreCase);
            var root = new DirectoryInfo(target.CurrentRoot);
            if (!root.Exists) return found;
            foreach (var file in root.EnumerateFiles("*", new EnumerationOptions
                     { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }))
                found[Relative(target.CurrentRoot, file.FullName)] = new Held(file.Length, file.LastWriteTimeUtc, null);
            return found;
        }

        /// <summary>Stops a destination that cannot take the copy; the free space after it is
        /// what the next run starts from.</summary>
        private void CheckSpace(Target target, Plan plan)
        {
            (long Free, long Total)? space;
            try
            {
                space = SpaceOf(target.Path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return;
            }
            if (space is not { } known) return;
            target.Space = known;

            // Without versions a replaced or deleted copy gives its room back.
            var freed = task.KeepVersions ? 0
                : plan.Deletions.Sum(d => d.Held.Size)
                  + plan.Copies.Where(c => c.Action == FileAction.Updated).Sum(c => c.File.Size);
            if (plan.CopyBytes - freed > known.Free)
            {
                Log(EventLevel.Error, "InsufficientSpace", target.Path,
                    $"{plan.CopyBytes - freed}/{known.Free}", target);
                if (!Simulate) target.Outcome = RunStatus.Failed;
            }
        }

        /// <summary>Free and total bytes of the volume holding the path; null when it cannot be told.</summary>
        private static (long Free, long Total)? SpaceOf(string path)
        {
            var full = Path.GetFullPath(path);
            if (full.StartsWith(@"\\")) return null;
            var existing = full;
            while (existing.Length > 0 && !Directory.Exists(existing))
                existing = Path.GetDirectoryName(existing) ?? "";
            if (existing.Length == 0) return null;
            var drive = new DriveInfo(existing);
            return drive.IsReady ? (drive.AvailableFreeSpace, drive.TotalSize) : null;
        }

        /// <summary>A simulation counts what the run would do and records it, touching nothing.</summary>
        private void Count(Target target, Plan plan)
        {
            foreach (var (file, action) in plan.Copies)
            {
                _recorder.File(action, file.Relative, file.Size, null, false, target.Index);
                target.Counters.AddCopied(file.Size);
            }
            foreach (var (relative, held) in plan.Deletions)
            {
                _recorder.File(FileAction.Deleted, relative, held.Size, held.Hash, false, target.Index);
                target.Counters.AddDeleted();
            }
        }

        // ── copy ──

        private void Copy(Target target, ScanResult scan, Plan plan)
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            string? fatal = null;
            var longPaths = false;
            var failures = new List<(SourceFile File, FileAction Action, string Code, string Detail)>();
            long filesDone = 0, bytesDone = 0;
            var filesTotal = plan.Copies.Count;
            var bytesTotal = plan.CopyBytes;

            target.Io(() =>
            {
                foreach (var folder in scan.Folders)
                    MakeOnce(target, OnDisk(target.CurrentRoot, folder));
            });

            void Stop(string code, string path, string detail)
            {
                lock (_gate)
                {
                    if (fatal is not null) return;
                    fatal = code;
                }
                Log(EventLevel.Error, code, path, detail, target);
                stop.Cancel();
            }

            Report(BackupPhase.Copying, 0, filesTotal, 0, bytesTotal, "", target, target.Path);
            try
            {
                Parallel.ForEach(plan.Copies, new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Clamp(task.ParallelFiles, 1, 16),
                    CancellationToken = stop.Token,
                }, item =>
                {
                    var (file, action) = item;
                    try
                    {
                        var outcome = target.Io(() => CopyFile(target, file, action, stop.Token));
                        if (outcome == CopyOutcome.Changed)
                        {
                            target.Counters.AddFailed();
                            lock (failures) failures.Add((file, action, "ChangedDuringCopy", ""));
                        }
                        else if (outcome == CopyOutcome.Vanished)
                            Log(EventLevel.Note, "SourceFileVanished", file.SourcePath, null, target);
                        if (OnDisk(target.CurrentRoot, file.Relative).Length >= LongPath) longPaths = true;
                    }
                    catch (OperationCanceledException)
                    {
                        return; // stopped: the loop ends with the cancellation
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        var code = ErrorClassifier.Classify(e);
                        if (ErrorClassifier.IsFatal(code)) Stop(code, target.Path, e.Message);
                        else
                        {
                            target.Counters.AddFailed();
                            lock (failures) failures.Add((file, action, code, e.Message));
                        }
                    }
                    var files = Interlocked.Increment(ref filesDone);
                    var bytes = Interlocked.Add(ref bytesDone, file.Size);
                    Report(BackupPhase.Copying, files, filesTotal, bytes, bytesTotal, file.SourcePath, target, target.Path, force: false);
                });
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A fatal error stopped this destination.
            }
            ct.ThrowIfCancellationRequested();

            if (fatal is null && failures.Count > 0) Retry(target, failures, Stop);

            if (fatal is null)
            {
                foreach (var file in plan.Adopt)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        target.Io(() => Adopt(target, file));
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        Log(EventLevel.Warning, ErrorClassifier.Classify(e), OnDisk(target.CurrentRoot, file.Relative), e.Message, target);
                    }
                }
                foreach (var relative in plan.Forget) _recorder.CatalogRemove(relative, target.Index);
                Delete(target, plan, Stop);
            }
            if (fatal is null && plan.Deletions.Count > 0) target.Io(() => RemoveEmptyFolders(target, scan));
            target.Io(() => RemoveTempFolder(target));

            if (longPaths) Log(EventLevel.Warning, "LongPathsInBackup", target.Path, null, target);
            if (fatal is not null) target.Outcome = RunStatus.Failed;
        }

        /// <summary>One more try for the copies that failed, once the rest is done: a file in use
        /// may be free by now.</summary>
        private void Retry(Target target, List<(SourceFile File, FileAction Action, string Code, string Detail)> failures,
            Action<string, string, string> stop)
        {
            Report(BackupPhase.Retrying, 0, failures.Count, 0, failures.Sum(f => f.File.Size), "", target, target.Path);
            ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
            foreach (var (file, action, firstCode, firstDetail) in failures)
            {
                ct.ThrowIfCancellationRequested();
                string code = firstCode, detail = firstDetail;
                try
                {
                    switch (target.Io(() => CopyFile(target, file, action, ct)))
                    {
                        case CopyOutcome.Copied:
                            target.Counters.RemoveFailed();
                            continue;
                        case CopyOutcome.Vanished:
                            target.Counters.RemoveFailed();
                            Log(EventLevel.Note, "SourceFileVanished", file.SourcePath, null, target);
                            continue;
                        default:
                            code = "ChangedDuringCopy";
                            detail = "";
                            break;
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    code = ErrorClassifier.Classify(e);
                    detail = e.Message;
                    if (ErrorClassifier.IsFatal(code))
                    {
                        stop(code, target.Path, detail);
                        return;
                    }
                }
                Log(code == "ChangedDuringCopy" ? EventLevel.Warning : EventLevel.Error, code, file.SourcePath,
                    detail.Length > 0 ? detail : null, target);
            }
        }

        private enum CopyOutcome { Copied, Changed, Vanished }

        /// <summary>
        /// Copies one file: into a temporary file, hashed on the way, then moved into Current; the
        /// copy it replaces goes to this run's version folder when the task keeps versions. The new
        /// copy takes the source's write time and keeps its own creation time (when it was copied).
        /// <paramref name="again"/> marks a second copy of a file this run already counted.
        /// </summary>
        private CopyOutcome CopyFile(Target target, SourceFile file, FileAction action, CancellationToken token,
            bool again = false)
        {
            var copiedUtc = DateTime.UtcNow;
            var source = new FileInfo(file.ReadPath);
            if (!source.Exists) return CopyOutcome.Vanished;
            var size = source.Length;
            var writeUtc = source.LastWriteTimeUtc;

            var tempFolder = Path.Combine(target.Path, TempFolder);
            MakeOnce(target, tempFolder);
            var temp = Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + ".tmp");
            var placed = false;
            try
            {
                string hash;
                try
                {
                    using var input = new FileStream(file.ReadPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.SequentialScan);
                    using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize);
                    hash = CopyHashed(input, output, token);
                }
                catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException && !File.Exists(file.ReadPath))
                {
                    return CopyOutcome.Vanished;
                }

                source.Refresh();
                if (!source.Exists) return CopyOutcome.Vanished;
                if (source.Length != size || source.LastWriteTimeUtc != writeUtc) return CopyOutcome.Changed;
                File.SetLastWriteTimeUtc(temp, writeUtc);

                var destination = OnDisk(target.CurrentRoot, file.Relative);
                MakeOnce(target, Path.GetDirectoryName(destination)!);
                if (File.Exists(destination))
                {
                    Restorer.ClearReadOnly(destination);
                    // A second copy replaces only this run's own copy: the version it replaced is already aside.
                    if (task.KeepVersions && !again) MoveToVersions(target, file.Relative, destination);
                }
                File.Move(temp, destination, overwrite: true);
                placed = true;
                // NTFS would hand a name reused within seconds its old creation time ("tunnelling").
                if (OperatingSystem.IsWindows()) File.SetCreationTimeUtc(destination, copiedUtc);

                _recorder.CatalogSet(file.Relative, size, writeUtc, hash, target.Index);
                if (!again) target.Counters.AddCopied(size);
                Placed(target, new CopiedFile(file, action, size, writeUtc, hash));
                return CopyOutcome.Copied;
            }
            finally
            {
                if (!placed) Restorer.TryDelete(temp);
            }
        }

        /// <summary>Records a copy now, or keeps it for the check after the copy, which records it
        /// with what it found.</summary>
        private void Placed(Target target, CopiedFile copy)
        {
            lock (target)
            {
                target.Written.Add(copy.File.Relative);
                if (task.Verify != VerifyMode.None && !engine.VerifyBackup)
                {
                    target.Unchecked[copy.File.Relative] = copy;
                    return;
                }
            }
            _recorder.File(copy.Action, copy.File.Relative, copy.Size, copy.Hash, false, target.Index);
        }

        /// <summary>Records the copies the check after the copy did not get to, as not verified.</summary>
        private void RecordUnchecked(Target target)
        {
            List<CopiedFile> left;
            lock (target)
            {
                left = [.. target.Unchecked.Values];
                target.Unchecked.Clear();
            }
            foreach (var copy in left)
                _recorder.File(copy.Action, copy.File.Relative, copy.Size, copy.Hash, false, target.Index);
        }

        private static string CopyHashed(Stream input, Stream output, CancellationToken token)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[BufferSize];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
            }
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }

        /// <summary>Catalogs a copy that is already right in the destination, with the hash of its content.</summary>
        private void Adopt(Target target, SourceFile file)
        {
            var path = OnDisk(target.CurrentRoot, file.Relative);
            _recorder.CatalogSet(file.Relative, file.Size, File.GetLastWriteTimeUtc(path), HashOf(path), target.Index);
        }

        /// <summary>The hex SHA-256 of a file's content, as the catalog keeps it.</summary>
        private static string HashOf(string path)
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                BufferSize, FileOptions.SequentialScan);
            return Convert.ToHexStringLower(SHA256.HashData(input));
        }

        /// <summary>Moves a copy out of Current into this run's version folder, times and all.</summary>
        private void MoveToVersions(Target target, string relative, string current)
        {
            lock (target)
            {
                target.VersionFolder ??= VersionStore.NewFolderName(target.VersionsRoot, _startedUtc.ToLocalTime());
                MakeOnce(target, Path.Combine(target.VersionsRoot, target.VersionFolder));
            }
            var aside = OnDisk(Path.Combine(target.VersionsRoot, target.VersionFolder), relative);
            MakeOnce(target, Path.GetDirectoryName(aside)!);
            File.Move(current, aside, overwrite: true);
        }

        /// <summary>Makes a folder on the destination the first time this run needs it: the copy
        /// makes the scan's folders in Current before it starts, the temporary folder and the
        /// version folders are made on the first copy or move into them.</summary>
        private static void MakeOnce(Target target, string folder)
        {
            lock (target)
            {
                if (target.Made.Contains(folder)) return;
                Directory.CreateDirectory(folder);
                target.Made.Add(folder);
            }
        }

        /// <summary>Takes out of the backup what left the sources: into the version folder with
        /// versions, for good without.</summary>
        private void Delete(Target target, Plan plan, Action<string, string, string> stop)
        {
            foreach (var (relative, held) in plan.Deletions)
            {
                ct.ThrowIfCancellationRequested();
                var path = OnDisk(target.CurrentRoot, relative);
                try
                {
                    target.Io(() =>
                    {
                        if (!File.Exists(path)) return;
                        Restorer.ClearReadOnly(path);
                        if (task.KeepVersions) MoveToVersions(target, relative, path);
                        else File.Delete(path);
                    });
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    var code = ErrorClassifier.Classify(e);
                    if (ErrorClassifier.IsFatal(code))
                    {
                        stop(code, target.Path, e.Message);
                        return;
                    }
                    Log(EventLevel.Error, code, path, e.Message, target);
                    target.Counters.AddFailed();
                    continue;
                }
                _recorder.File(FileAction.Deleted, relative, held.Size, held.Hash, false, target.Index);
                _recorder.CatalogRemove(relative, target.Index);
                target.Counters.AddDeleted();
            }
        }

        /// <summary>Removes the folders of Current that are empty and no longer in the sources.</summary>
        private static void RemoveEmptyFolders(Target target, ScanResult scan)
        {
            if (!Directory.Exists(target.CurrentRoot)) return;
            var folders = Directory.EnumerateDirectories(target.CurrentRoot, "*", new EnumerationOptions
                    { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None })
                .OrderByDescending(f => f.Length);
            foreach (var folder in folders)
            {
                var relative = Relative(target.CurrentRoot, folder);
                if (scan.Folders.Contains(relative) || scan.UntouchableAt(relative) is not null) continue;
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // An empty folder left behind is harmless; the next run tries again.
                }
            }
        }

        private static void RemoveTempFolder(Target target)
        {
            var folder = Path.Combine(target.Path, TempFolder);
            try
            {
                if (!Directory.Exists(folder) || Directory.EnumerateFileSystemEntries(folder).Any()) return;
                Directory.Delete(folder);
                // A copy after this (the check after the copy, a repair) makes it again.
                lock (target) target.Made.Remove(folder);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Left for the next run.
            }
        }

        // ── checks of the copies ──

        /// <summary>
        /// Reads this run's copies back and compares them with what was copied: size and write
        /// time (Quick) or the content's hash (Full). A copy that differs is copied once more and
        /// checked again. Each copy is recorded with whether it passed.
        /// </summary>
        private void CheckCopies(Target target)
        {
            List<CopiedFile> copies;
            lock (target) copies = [.. target.Unchecked.Values];
            var full = task.Verify == VerifyMode.Full;
            long filesDone = 0, bytesDone = 0;
            var bytesTotal = copies.Sum(c => c.Size);
            Report(BackupPhase.Verifying, 0, copies.Count, 0, bytesTotal, "", target, target.Path);
            foreach (var copy in copies)
            {
                ct.ThrowIfCancellationRequested();
                var path = OnDisk(target.CurrentRoot, copy.File.Relative);
                var checkedCopy = copy;
                var verified = target.Io(() => Matches(path, copy));
                if (!verified)
                {
                    target.Counters.AddMismatch();
                    Log(EventLevel.Warning, "VerifyMismatch", path, null, target);
                    try
                    {
                        if (target.Io(() => CopyFile(target, copy.File, copy.Action, ct, again: true)) == CopyOutcome.Copied)
                        {
                            lock (target) checkedCopy = target.Unchecked[copy.File.Relative];
                            verified = target.Io(() => Matches(path, checkedCopy));
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        Log(EventLevel.Error, ErrorClassifier.Classify(e), copy.File.SourcePath, e.Message, target);
                    }
                    if (verified)
                    {
                        target.Counters.AddRecopied();
                        Log(EventLevel.Info, "VerifyRecopied", path, null, target);
                    }
                    else target.Counters.AddFailed();
                }
                if (verified) target.Counters.AddVerified();

                _recorder.File(checkedCopy.Action, checkedCopy.File.Relative, checkedCopy.Size, checkedCopy.Hash, verified,
                    target.Index);
                if (verified && full) _recorder.CatalogVerified(copy.File.Relative, DateTime.UtcNow, target.Index);
                lock (target) target.Unchecked.Remove(copy.File.Relative);
                Report(BackupPhase.Verifying, ++filesDone, copies.Count, bytesDone += copy.Size, bytesTotal, path,
                    target, target.Path, force: false);
            }
            // Read back right after it was written, a copy may well come from the cache.
            if (full && copies.Count > 0) Log(EventLevel.Info, "VerifyBuffered", target.Path, null, target);
        }

        /// <summary>Whether a copy reads back as it was written: size and write time, or the whole content.</summary>
        private bool Matches(string path, CopiedFile copy)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length != copy.Size) return false;
                return task.Verify == VerifyMode.Full
                    ? HashOf(path).Equals(copy.Hash, StringComparison.OrdinalIgnoreCase)
                    : SameFile(info.Length, info.LastWriteTimeUtc, copy.Size, copy.WriteUtc);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// The rolling verification: within the task's time, re-reads the older copies, those
        /// never checked first, then those checked longest ago, and compares them with the hash
        /// the catalog keeps. Progress carries the seconds used and allowed in place of the totals.
        /// </summary>
        private void CheckOlderCopies(Target target, ScanResult scan)
        {
            var allowed = TimeSpan.FromMinutes(BackupTask.ClampRotatingVerifyMinutes(task.RotatingVerifyMinutes));
            _recorder.FlushNow();
            var queue = engine._database.GetVerificationQueue(task.Id, target.Index, int.MaxValue);
            var sources = SourcesOf(scan);
            var clock = Stopwatch.StartNew();
            long files = 0, bytes = 0, freshUnverified = 0;
            var outOfTime = false;
            Report(BackupPhase.RotatingVerify, 0, 0, 0, (long)allowed.TotalSeconds, "", target, target.Path);
            foreach (var (relative, entry, verified) in queue)
            {
                ct.ThrowIfCancellationRequested();
                if (target.Written.Contains(relative))
                {
                    // Just copied: not an older copy, and read back now it would come from the cache.
                    if (verified is null) freshUnverified++;
                    continue;
                }
                if (clock.Elapsed >= allowed)
                {
                    outOfTime = true;
                    break;
                }

                var path = OnDisk(target.CurrentRoot, relative);
                var exists = target.Io(() => File.Exists(path));
                if (!exists) Log(EventLevel.Warning, "VerifyMissing", path, null, target);
                var hash = exists ? ReadCopy(target, path) : null;
                if (hash is not null && hash.Equals(entry.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    _recorder.CatalogVerified(relative, DateTime.UtcNow, target.Index);
                    target.Counters.AddRotationChecked(entry.Size);
                }
                else
                {
                    if (hash is not null) Log(EventLevel.Warning, "VerifyDamaged", path, null, target);
                    if (exists) target.Counters.AddMismatch();
                    Mend(target, relative, sources.GetValueOrDefault(relative), exists ? FileAction.Updated : FileAction.New, path);
                }
                Report(BackupPhase.RotatingVerify, ++files, (long)clock.Elapsed.TotalSeconds, bytes += exists ? entry.Size : 0,
                    (long)allowed.TotalSeconds, path, target, target.Path, force: false);
            }
            if (files == 0 && !outOfTime) return; // nothing older than this run's copies yet

            _recorder.FlushNow();
            var (waiting, _) = engine._database.CountUnverified(task.Id, target.Index);
            var neverChecked = waiting - freshUnverified;
            Log(EventLevel.Info, "RotatingVerifyDone", target.Path, $"{files} ({TextFormat.Bytes(bytes)})", target);
            if (!outOfTime) Log(EventLevel.Info, "RotatingVerifyAllChecked", target.Path, null, target);
            else if (neverChecked > 0) Log(EventLevel.Info, "RotatingVerifyNeverChecked", target.Path, neverChecked.ToString(), target);
        }

        /// <summary>
        /// The verification run for one destination: every catalogued copy is read and compared
        /// with the hash the catalog keeps and with its source. Damaged and missing copies are put
        /// back from the source, the damaged ones moved to a version folder first. The counters
        /// say here: scanned = checked, verified = intact, mismatch = damaged, deleted = missing,
        /// copied = repaired, failed = not repaired, skipped = out of date (not compared).
        /// </summary>
        private void CheckBackup(Target target, ScanResult scan)
        {
            target.Counters = new RunCounters { SourceBytes = target.Counters.SourceBytes };
            var catalog = target.Usable ? engine._database.GetCatalog(task.Id, target.Index) : [];
            // Out of reach, or holding no backup yet: there is nothing to check.
            if (!target.Usable || catalog.Count == 0 && !target.Io(() => Directory.Exists(target.CurrentRoot)))
            {
                target.Outcome = RunStatus.Skipped;
                return;
            }
            var sources = SourcesOf(scan);
            long filesDone = 0, bytesDone = 0;
            var bytesTotal = catalog.Values.Sum(e => e.Size);
            Report(BackupPhase.Verifying, 0, catalog.Count, 0, bytesTotal, "", target, target.Path);
            try
            {
                foreach (var (relative, entry) in catalog)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = OnDisk(target.CurrentRoot, relative);
                    CheckCopy(target, relative, entry, sources.GetValueOrDefault(relative), path);
                    Report(BackupPhase.Verifying, ++filesDone, catalog.Count, bytesDone += entry.Size, bytesTotal, path,
                        target, target.Path, force: false);
                }
                foreach (var relative in target.Io(() => OnDestination(target)).Keys.Where(k => !catalog.ContainsKey(k)))
                    Log(EventLevel.Note, "VerifyUntracked", OnDisk(target.CurrentRoot, relative), null, target);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Fail(target, ErrorClassifier.Classify(e), e.Message);
            }
            target.Finished = true;
        }

        private void CheckCopy(Target target, string relative, CatalogEntry entry, SourceFile? source, string path)
        {
            target.Counters.AddScanned();
            if (source is not null && !SameFile(entry.Size, entry.LastWriteUtc, source.Size, source.WriteUtc))
            {
                target.Counters.AddSkipped();
                Log(EventLevel.Note, "VerifyOutOfDate", source.SourcePath, null, target);
                return;
            }
            if (!target.Io(() => File.Exists(path)))
            {
                target.Counters.AddDeleted();
                Log(EventLevel.Warning, "VerifyMissing", path, null, target);
                Mend(target, relative, source, FileAction.New, path);
                return;
            }

            var copyHash = ReadCopy(target, path);
            string? sourceHash = null;
            if (source is not null)
            {
                try
                {
                    sourceHash = HashOf(source.ReadPath);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log(EventLevel.Warning, ErrorClassifier.Classify(e), source.SourcePath, e.Message, target);
                }
            }

            var matchesCatalog = copyHash is not null && copyHash.Equals(entry.Hash, StringComparison.OrdinalIgnoreCase);
            var matchesSource = copyHash is not null && copyHash.Equals(sourceHash, StringComparison.OrdinalIgnoreCase);
            if (matchesSource || matchesCatalog && sourceHash is null)
            {
                target.Counters.AddVerified();
                // A copy that matches its source although the catalog says otherwise puts the catalog right.
                if (matchesCatalog) _recorder.CatalogVerified(relative, DateTime.UtcNow, target.Index);
                else _recorder.CatalogSet(relative, entry.Size, entry.LastWriteUtc, copyHash!, target.Index, DateTime.UtcNow);
                return;
            }

            target.Counters.AddMismatch();
            // Matching its checksum but not the source, the copy was taken from a source that changed unseen.
            if (matchesCatalog) Log(EventLevel.Warning, "VerifyMismatch", path, null, target);
            else if (copyHash is not null) Log(EventLevel.Warning, "VerifyDamaged", path, null, target);
            Mend(target, relative, source, FileAction.Updated, path);
        }

        /// <summary>The hash of a copy in the backup; null, with the event, when it cannot be read.</summary>
        private string? ReadCopy(Target target, string path)
        {
            try
            {
                return target.Io(() => HashOf(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log(EventLevel.Error, "VerifyUnreadable", path, e.Message, target);
                return null;
            }
        }

        /// <summary>
        /// Puts a damaged or missing copy right from the source: the damaged copy goes to this
        /// run's version folder, the source is copied anew. What cannot be repaired is counted
        /// failed; a copy with a source is left out of the catalog, so the next backup copies it.
        /// </summary>
        private void Mend(Target target, string relative, SourceFile? source, FileAction action, string path)
        {
            if (source is not null)
            {
                try
                {
                    var outcome = target.Io(() =>
                    {
                        if (File.Exists(path))
                        {
                            Restorer.ClearReadOnly(path);
                            MoveToVersions(target, relative, path);
                        }
                        return CopyFile(target, source, action, ct);
                    });
                    if (outcome == CopyOutcome.Copied)
                    {
                        Log(EventLevel.Info, "VerifyRepaired", path, null, target);
                        return;
                    }
                    if (outcome == CopyOutcome.Vanished) Log(EventLevel.Note, "SourceFileVanished", source.SourcePath, null, target);
                    else Log(EventLevel.Warning, "ChangedDuringCopy", source.SourcePath, null, target);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log(EventLevel.Error, ErrorClassifier.Classify(e), source.SourcePath, e.Message, target);
                }
            }

            target.Counters.AddFailed();
            if (source is not null || action == FileAction.New) _recorder.CatalogRemove(relative, target.Index);
            if (source is not null && action == FileAction.New)
                Log(EventLevel.Warning, "VerifyMissingForgotten", path, null, target);
            else Log(EventLevel.Error, "VerifyNotRepairable", path, null, target);
        }

        private Dictionary<string, SourceFile>? _sources;

        /// <summary>The scanned source files by their relative path.</summary>
        private Dictionary<string, SourceFile> SourcesOf(ScanResult scan) =>
            _sources ??= scan.Files.ToDictionary(f => f.Relative, StringComparer.OrdinalIgnoreCase);

        // ── cleanup ──

        /// <summary>Removes what an interrupted run left in the temporary folder, and the version
        /// folders beyond what the task keeps.</summary>
        private void Cleanup(Target target)
        {
            Report(BackupPhase.Cleanup, 0, 0, 0, 0, "", target, target.Path);
            target.Io(() =>
            {
                RemoveStaleTemps(target);
                PruneVersions(target);
            });
        }

        /// <summary>One run at a time, and this one's copies are all in place: whatever is still in
        /// the temporary folder was left by a run that never finished.</summary>
        private void RemoveStaleTemps(Target target)
        {
            var folder = Path.Combine(target.Path, TempFolder);
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.EnumerateFiles(folder, "*", new EnumerationOptions
                     { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }))
            {
                try
                {
                    Restorer.ClearReadOnly(file);
                    File.Delete(file);
                    Log(EventLevel.Info, "StaleTempRemoved", file, null, target);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Tried again by the next run.
                }
            }
            RemoveTempFolder(target);
        }

        /// <summary>Deletes the version folders older than the task's days or beyond its number
        /// of versions, newest kept first (0 = no limit for either).</summary>
        private void PruneVersions(Target target)
        {
            var oldest = task.KeepVersionsDays > 0 ? DateTime.Now.AddDays(-task.KeepVersionsDays) : DateTime.MinValue;
            var folders = VersionStore.Folders(target.VersionsRoot, VersionListing, newestFirst: true);
            var pruned = 0;
            foreach (var (folder, index) in folders.Select((f, i) => (f, i)))
            {
                if (folder.Stamp >= oldest && (task.KeepVersionsCount <= 0 || index < task.KeepVersionsCount)) continue;
                var path = Path.Combine(target.VersionsRoot, folder.Name);
                try
                {
                    Directory.Delete(path, recursive: true);
                    pruned++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log(EventLevel.Warning, "VersionsPruneFailed", path, e.Message, target);
                }
            }
            if (pruned > 0) Log(EventLevel.Info, "VersionsPruned", target.VersionsRoot, pruned.ToString(), target);
        }

        // ── actions before and after ──

        /// <summary>Runs the actions before the backup, in order. One that fails and is set to
        /// stop the task ends the run before any destination is touched.</summary>
        private void RunActionsBefore(StoppedServices stopped)
        {
            foreach (var action in task.ActionsBefore.Where(a => !a.IsPower))
            {
                var name = TaskActions.Describe(action);
                Report(BackupPhase.ActionsBefore, 0, 0, 0, 0, name, null);
                var outcome = TaskActions.RunAsync(action, ct, stopped).GetAwaiter().GetResult();
                if (outcome.Succeeded)
                {
                    Log(EventLevel.Info, "ActionBeforeDone", name, outcome.Detail);
                    continue;
                }
                Log(action.StopOnFailure ? EventLevel.Error : EventLevel.Warning, "ActionBeforeFailed", name, outcome.Detail);
                if (!action.StopOnFailure) continue;
                Log(EventLevel.Error, "BackupStoppedByAction", name);
                throw new StoppedByAction();
            }
        }

        /// <summary>
        /// Runs the actions after the backup, whatever became of it, with the services the
        /// actions before stopped; those meant only for a successful backup are skipped otherwise.
        /// The power action is the runner's. Cancelling no longer applies here. False when one failed.
        /// </summary>
        private bool RunActionsAfter(RunStatus status, StoppedServices stopped)
        {
            var allDone = true;
            try
            {
                foreach (var action in task.ActionsAfter.Where(a => !a.IsPower))
                {
                    var name = TaskActions.Describe(action);
                    if (!action.RunsAfter(status))
                    {
                        Log(EventLevel.Info, "ActionSkipped", name);
                        continue;
                    }
                    Report(BackupPhase.ActionsAfter, 0, 0, 0, 0, name, null);
                    var outcome = TaskActions.RunAsync(action, CancellationToken.None, stopped).GetAwaiter().GetResult();
                    Log(outcome.Succeeded ? EventLevel.Info : EventLevel.Warning,
                        outcome.Succeeded ? "ActionAfterDone" : "ActionAfterFailed", name, outcome.Detail);
                    allDone &= outcome.Succeeded;
                }
            }
            catch (Exception e)
            {
                Log(EventLevel.Error, "UnexpectedError", null, e.Message);
                allDone = false;
            }
            return allDone;
        }

        // ── configuration copy ──

        /// <summary>Puts the configuration export beside SelvaFen-Current on every destination the
        /// run reached, then deletes the export.</summary>
        private void SaveConfiguration(Func<string> prepare)
        {
            if (engine.ConfigCopyWithHistory) _recorder.FlushNow();
            string export;
            try
            {
                export = prepare();
            }
            catch (Exception e)
            {
                Log(EventLevel.Warning, "ConfigCopyFailed", null, e.Message);
                return;
            }

            try
            {
                foreach (var target in _targets.Where(t => t.Usable))
                {
                    Report(BackupPhase.SavingConfig, 0, 0, 0, 0, "", target, target.Path);
                    var copy = Path.Combine(target.Path, ConfigCopyName);
                    try
                    {
                        target.Io(() =>
                        {
                            File.Copy(export, copy + ".tmp", overwrite: true);
                            File.Move(copy + ".tmp", copy, overwrite: true);
                        });
                        Log(EventLevel.Info, "ConfigCopySaved", copy, null, target);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        target.Io(() => Restorer.TryDelete(copy + ".tmp"));
                        Log(EventLevel.Warning, "ConfigCopyFailed", copy, e.Message, target);
                    }
                }
            }
            finally
            {
                Restorer.TryDelete(export);
            }
        }
    }
}
