using System.Text.Json.Serialization;

namespace SelvaFen.Core.Model;

public sealed class SourceFolder
{
    public string Source { get; set; } = "";
    public string Folder { get; set; } = "";
    public bool FullPath { get; set; }
    /// <summary>The folder the backed-up sources start from is dropped from their path —
    /// so several jobs over folders on different drives lay their files out the same way.</summary>
    public bool OmitRoot { get; set; }
}

/// <summary>A per-destination credential used to automatically unlock a BitLocker-encrypted
/// destination drive before any access. The password is kept in protected form.</summary>
public sealed class BitLockerUnlock
{
    public bool Enabled { get; set; }
    public string ProtectedPassword { get; set; } = "";
}

/// <summary>Credentials used to open a UNC destination share — needed to reach a share on
/// a computer under a different account than the one running the job.</summary>
public sealed class NetworkCredentials
{
    public bool Enabled { get; set; }
    public string UserName { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";
    /// <summary>
    /// An enabled entry with a user name counts as set even when its password is empty.
    /// </summary>
    public bool IsSet() => Enabled && !string.IsNullOrWhiteSpace(UserName);
}

/// <summary>One place a backup is copied to (a path or a share name), with its own optional
/// BitLocker unlock, network credential and switches — each destination on its own:
/// enabled, optional or not, and rotating disks.</summary>
public sealed class BackupDestination
{
    /// <summary>Default number of days for an optional destination.</summary>
    public const int DefaultOptionalDays = 30;

    /// <summary>
    /// OptionalSince keeps the saved start only while the option, both enabled flags and the path
    /// (trimmed, compared without case) stay the same. Any change restarts the count at now.
    /// </summary>
    public bool Optional { get; set; }

    /// <summary>When this destination became optional (UTC) — its days are counted from
    /// there.</summary>
    public DateTime? OptionalSinceUtc { get; set; }

    /// <summary>
    /// Values outside 1 to 365 are pulled in: 0 becomes 1, and 400 becomes 365.
    /// </summary>
    static public int ClampOptionalDays(int days) => Math.Clamp(days, 1, 365);

    /// <summary>The start of the optional counter to store: the saved one when the option was
    /// already on for the same enabled destination path, otherwise now; null when the option
    /// is off.</summary>
    static public DateTime? OptionalSince(BackupDestination saved, string path, bool enabled, bool optional,
                                          DateTime nowUtc)
        => optional && saved.Optional && saved.Enabled && enabled && saved.OptionalSinceUtc is { } since
                    && string.Equals(path.Trim(), saved.Path.Trim(), StringComparison.OrdinalIgnoreCase)
            ? since
            : optional ? nowUtc : null;

    /// <summary>
    /// RotationSince follows the same rule as OptionalSince. Changing the path from "E:\B" to
    /// "F:\B" restarts the rotation count.
    /// </summary>
    public bool Rotation { get; set; }

    static public int ClampRotationDays(int days) => Math.Clamp(days, 1, 365);

    /// <summary>When this destination became a rotating one (UTC) — its days are counted
    /// from there, not from the job's creation.</summary>
    public DateTime? RotationSinceUtc { get; set; }

    /// <summary>The start of the rotation counter to store: the saved one when rotation was
    /// already on for the same enabled destination path, otherwise now; null when rotation
    /// is off.</summary>
    static public DateTime? RotationSince(BackupDestination saved, string path, bool enabled,
                                          bool rotation, DateTime nowUtc)
        => rotation && saved.Rotation && saved.Enabled && enabled && saved.RotationSinceUtc is { } since
                    && string.Equals(path.Trim(), saved.Path.Trim(), StringComparison.OrdinalIgnoreCase)
            ? since
            : rotation ? nowUtc : null;

    /// <summary>The disks registered for this rotating destination.</summary>
    public List<RotationDisk> Disks { get; set; } = new();

    /// <summary>
    /// Null when no registered disk has this id.
    /// </summary>
    public RotationDisk? DiskWithId(Guid id) => Disks.FirstOrDefault(d => d.Id == id);

    public string Path { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// The defaults are 30 days for optional and 28 for rotating. The Clamp helpers bring values
    /// into 1 to 365.
    /// </summary>
    public int OptionalDays { get; set; } = DefaultOptionalDays;
    public int RotationDays { get; set; } = DefaultRotationDays;
    public BitLockerUnlock BitLocker { get; set; } = new();
    public NetworkCredentials Network { get; set; } = new();

    /// <summary>Default number of days for a rotating destination.</summary>
    public const int DefaultRotationDays = 28;
}

/// <summary>The identity of a rotating disk: the volume's serial, an id
/// written to the folder and the name <see cref="Name"/> it is labelled by.</summary>
public sealed class RotationDisk
{
    /// <summary>The identity note written into the backup folder.</summary>
    public const string FileName = "SelvaFen-Disk.json";

    /// <summary>
    /// Each new instance gets a fresh id. A stored id read back from JSON replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string VolumeSerial { get; set; } = "";
    public DateTime RegisteredUtc { get; set; }

    /// <summary>
    /// "E:\Backup" and "Disk A" give "E:\Backup · Disk A", one Statistics row per disk.
    /// </summary>
    public static string Label(string destination, string diskName) => destination + " · " + diskName;
}

public sealed class BackupTask
{
    /// <summary>At most this many destinations.</summary>
    public const int MaxDestinations = 3;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// SourceScan pairs each source with a mirror folder name by position, so the order matters.
    /// </summary>
    public List<string> Sources { get; set; } = [];

    /// <summary>Per-source settings.</summary>
    public List<SourceFolder> SourceFolders { get; set; } = [];
    public bool FullSourcePaths { get; set; }
    /// <summary>The folder the backed-up sources start from is dropped from their path —
    /// several jobs then lay their files out the same way.</summary>
    public bool OmitPathRoot { get; set; }
    /// <summary>Every destination, in order — blank ones included, so the combo boxes
    /// keep their place.</summary>
    public List<BackupDestination> Destinations { get; set; } = [];

    /// <summary>The destination with this index, added blank if there is none at it.</summary>
    public BackupDestination DestinationAt(int index)
    {
        // Pads the list with blank destinations: DestinationAt(2) on an empty list adds three. A
        // negative index throws from the indexer.
        while (Destinations.Count <= index)
            Destinations.Add(new BackupDestination());
        return Destinations[index];
    }

    /// <summary>
    /// Not stored. It stands for the first destination's path, and setting it creates that
    /// destination when there is none.
    /// </summary>
    [JsonIgnore]
    public string Destination
    {
        get => Destinations.Count > 0 ? Destinations[0].Path : "";
        set => DestinationAt(0).Path = value;
    }

    /// <summary>The BitLocker setup of the destination at this path (blank if there is
    /// none) — the destination's own setup, not the job's.</summary>
    public BitLockerUnlock BitLockerFor(string destination)
        => Destinations.FirstOrDefault(d => d.Path.Equals(destination, StringComparison.OrdinalIgnoreCase))
               ?.BitLocker
           ?? new BitLockerUnlock();

    /// <summary>The destinations that take part in the backup: the first one always,
    /// the rest only once they are enabled and have a path.</summary>
    public List<BackupDestination> ActiveDestinations()
        => Destinations
            .Where((d, i) => i == 0 || (d.Enabled && !string.IsNullOrWhiteSpace(d.Path)))
            .ToList();

    /// <summary>Every folder a destination backs up to, enabled or not — what the
    /// dashboard counts and sums up.</summary>
    public IEnumerable<string> ConfiguredDestinations()
        => Destinations.Select(d => d.Path).Where(d => !string.IsNullOrWhiteSpace(d));

    /// <summary>The destination folders of the other jobs, so the folder picker can warn
    /// about these.</summary>
    public static List<string> DestinationsOfOthers(IEnumerable<BackupTask> tasks, Guid taskId)
        => tasks.Where(t => t.Id != taskId)
                .SelectMany(t => t.ConfiguredDestinations())
                .ToList();

    /// <summary>The network credential (user and password — for reaching a UNC share on a
    /// computer under a different account) of this destination, or else the first set
    /// credential of any destination (null if none is set).</summary>
    public NetworkCredentials? CredentialsFor(BackupDestination? destination)
    {
        // Falls back to the first set credential of any destination, so one share's account can
        // serve the others. With a null destination it goes straight to that fallback.
        if (destination is not null && destination.Network.IsSet())
            return destination.Network;
        return Destinations.Select(d => d.Network).FirstOrDefault(n => n.IsSet());
    }

    public BackupType Type { get; set; } = BackupType.Full;

    /// <summary>Patterns (e.g. "*.tmp;Thumbs.db", or a directory name) to skip.</summary>
    public List<string> ExcludeMasks { get; set; } = [];

    /// <summary>Skip files larger than this many MB (0 = no limit).</summary>
    public long MaxFileSizeMB { get; set; }

    /// <summary>
    /// 10 MB gives 10,485,760 bytes. Zero, a negative value, or a value whose byte count would
    /// overflow means no limit (long.MaxValue).
    /// </summary>
    public long MaxFileBytes()
        => MaxFileSizeMB > 0 && MaxFileSizeMB <= long.MaxValue / (1024 * 1024)
            ? MaxFileSizeMB * 1024 * 1024
            : long.MaxValue;

    public VerifyMode Verify { get; set; } = VerifyMode.None;

    /// <summary>Check rotating disks between runs by hashing part of the backed-up files
    /// again.</summary>
    public bool RotatingVerify { get; set; } = true;

    /// <summary>Default time limit, in minutes, for a rotating check.</summary>
    public const int DefaultRotatingVerifyMinutes = 15;

    /// <summary>The longest allowed time limit for a rotating check — a whole day.</summary>
    public const int MaxRotatingVerifyMinutes = 1440;
    public int RotatingVerifyMinutes { get; set; } = DefaultRotatingVerifyMinutes;
    /// <summary>
    /// 0 becomes 1, and 2000 becomes 1440.
    /// </summary>
    static public int ClampRotatingVerifyMinutes(int minutes)
        => Math.Clamp(minutes, 1, MaxRotatingVerifyMinutes);

    public bool KeepVersions { get; set; }
    /// <summary>
    /// AppliesDeletions is false only with MirrorDeletions off and KeepVersions on. With versions
    /// off, deletions always apply.
    /// </summary>
    public bool MirrorDeletions { get; set; } = true;

    /// <summary>Whether deletions in the sources are applied to the destination at all.</summary>
    public bool AppliesDeletions() => MirrorDeletions || !KeepVersions;

    /// <summary>Stop (or ask, if interactive) when deletions would remove this much or
    /// more of the destination.</summary>
    public bool MassDeletionGuard { get; set; } = true;
    public int MassDeletionPercent { get; set; } = 30;

    /// <summary>Lets the next run pass the mass-deletion guard once.</summary>
    public bool AllowMassDeletionOnce { get; set; }

    public int KeepVersionsDays { get; set; } = 30;
    public int KeepVersionsCount { get; set; }

    /// <summary>What to do with cloud-only files, whose bytes aren't on disk.</summary>
    public CloudFilePolicy CloudFiles { get; set; } = CloudFilePolicy.Include;

    /// <summary>Copy from a VSS snapshot so locked files (Outlook .ost, SQLite…) back up.</summary>
    public bool UseShadowCopy { get; set; }

    /// <summary>When an email summary is sent after a run. Needs the
    /// global notifications to be on.</summary>
    public EmailWhen EmailWhen { get; set; } = EmailWhen.Problems;

    /// <summary>Alert when the backup hasn't run for N days.</summary>
    public bool OverdueAlert { get; set; }
    public const int DefaultOverdueDays = 7;
    public int OverdueDays { get; set; } = DefaultOverdueDays;

    /// <summary>Upper limit for <see cref="OverdueDays"/>.</summary>
    public const int MaxOverdueDays = 365;
    public bool InDigests { get; set; } = true;

    /// <summary>When the backup was switched on (UTC) — the overdue days are counted
    /// from there.</summary>
    public DateTime? OverdueSinceUtc { get; set; }

    /// <summary>Switches the backup on from this instant: the schedule, the
    /// overdue count and every optional or rotating destination start counting from it.</summary>
    public void SwitchedOn(DateTime nowUtc)
    {
        Schedule.SinceUtc = nowUtc;
        OverdueSinceUtc = nowUtc;
        // Only Optional and Rotation are checked, so disabled destinations restart their counts as
        // well.
        foreach (var d in Destinations.Where(d => d.Optional))
            d.OptionalSinceUtc = nowUtc;
        foreach (var d in Destinations.Where(d => d.Rotation))
            d.RotationSinceUtc = nowUtc;
    }

    /// <summary>One row of the Statistics timeline per set destination, and for a rotating
    /// destination one per disk as 'Destination · Disk'.</summary>
    public IEnumerable<string> StatisticsDestinations()
        => Destinations.Where(d => !string.IsNullOrWhiteSpace(d.Path))
                       .SelectMany(d => d.Rotation
                           ? d.Disks.Select(disk => RotationDisk.Label(d.Path, disk.Name))
                           : new[] { d.Path });

    /// <summary>Files handled at the same time while copying — higher for a fast
    /// network share full of small files. Default 1.</summary>
    public int ParallelFiles { get; set; } = 1;

    public BackupSchedule Schedule { get; set; } = new();

    /// <summary>Actions run before the backup/copy (e.g. "wait for this process to exit",
    /// "start this program", a raw command).</summary>
    public List<TaskAction> ActionsBefore { get; set; } = [];

    /// <summary>Actions run after the backup/copy succeeds, in order (e.g. "shut this process
    /// down", "start that process", a raw command).</summary>
    public List<TaskAction> ActionsAfter { get; set; } = [];

    /// <summary>The power step to carry out once the task's work is done, else
    /// null.</summary>
    public TaskAction? PowerAction()
        => ActionsAfter.FirstOrDefault(a => a.IsPower);
}
