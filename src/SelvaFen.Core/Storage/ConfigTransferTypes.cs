using SelvaFen.Core.Model;

namespace SelvaFen.Core.Storage;

/// <summary>
/// What an export file says about itself (its manifest.json): which kind of file it is, who made
/// it and when, and what it carries. Read before the rest, so the import can ask the right questions.
/// </summary>
public sealed class ConfigManifest
{
    /// <summary><see cref="ConfigTransfer.FormatName"/> or <see cref="ConfigTransfer.TaskFormatName"/>.</summary>
    public string Format { get; set; } = "";
    /// <summary>
    /// Compared with ConfigTransfer.FormatVersion. Only a higher value is refused.
    /// </summary>
    public int Version { get; set; }
    /// <summary>
    /// Taken from DateTime.UtcNow at export.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
    /// <summary>The computer the file was made on.</summary>
    public string Computer { get; set; } = "";
    /// <summary>
    /// Not checked when reading. Only Version decides whether the file is accepted.
    /// </summary>
    public string AppVersion { get; set; } = "";
    /// <summary>How many tasks the file holds.</summary>
    public int Tasks { get; set; }
    /// <summary>The passwords travel, encrypted with the export's password, in secrets.bin.</summary>
    public bool Secrets { get; set; }
    /// <summary>The e-mail settings were filled in.</summary>
    public bool Email { get; set; }
    /// <summary>The configuration copy on the destinations had a password.</summary>
    public bool ConfigCopyPassword { get; set; }
    /// <summary>The file holds the history.</summary>
    public bool History { get; set; }
    /// <summary>The task's name in a one-task file; null in a full export.</summary>
    public string? TaskName { get; set; }
}

/// <summary>A full export read back, ready to apply, with what it could not bring along.</summary>
public sealed class ImportedConfig
{
    /// <summary>
    /// These tasks carry passwords protected for this machine, and their clocks start at the
    /// import.
    /// </summary>
    public List<BackupTask> Tasks { get; init; } = [];
    public AppSettings Settings { get; init; } = new();
    /// <summary>The e-mail needs a password the file did not carry.</summary>
    public bool EmailPasswordMissing { get; init; }
    /// <summary>The tasks whose shared-folder passwords the file did not carry.</summary>
    public List<string> NetworkPasswordsMissing { get; init; } = [];
    /// <summary>The tasks whose BitLocker passwords the file did not carry.</summary>
    public List<string> BitLockerPasswordsMissing { get; init; } = [];
    /// <summary>The configuration copy had a password the file did not carry.</summary>
    public bool ConfigCopyPasswordMissing { get; init; }
}

/// <summary>One task read back from its own file, with a new id and a free name, and what it lacks here.</summary>
public sealed record ImportedTask(BackupTask Task, bool NetworkPasswordMissing, bool BitLockerPasswordMissing,
    IReadOnlyList<string> MissingPaths);

/// <summary>An applied import: where the configuration it replaced was put, and the paths not found on this machine.</summary>
public sealed record ImportResult(string SafetyFolder, IReadOnlyList<(string Task, string Path)> MissingPaths);

/// <summary>A file that cannot be imported: not an export, damaged, of the other kind, or from a newer version.</summary>
public sealed class ConfigFileException : Exception
{
    /// <summary>
    /// The message names the entry concerned, such as "Damaged settings.json".
    /// </summary>
    public ConfigFileException(string message, Exception? inner) : base(message, inner) { }

    /// <summary>A SelvaFen export of the other kind (a full configuration where a task was expected, or the reverse).</summary>
    public bool OtherKind { get; init; }
    /// <summary>Made by a newer version of SelvaFen.</summary>
    public bool NewerVersion { get; init; }
    /// <summary>A history from an earlier layout of the database.</summary>
    public bool OldHistory { get; init; }
}

/// <summary>The password does not open the file's secrets.</summary>
public sealed class WrongPasswordException : Exception
{
    /// <summary>
    /// Also thrown when secrets.bin was altered, since its tag fails the same way.
    /// </summary>
    public WrongPasswordException() : base("Wrong password") { }
}
