using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using Microsoft.Data.Sqlite;

namespace SelvaFen.Core.Storage;

/// <summary>Moves tasks and settings between computers in a password-protected file.
/// The file holds tasks and settings, and optionally the job history.
/// Restoring puts the current configuration under Before import in the data folder first, so an
/// import is undoable.</summary>
public static class ConfigTransfer
{
    public const string Extension = ".selvafen";
    public const string FormatName = "SelvaFen.Configuration";
    /// <summary>
    /// ReadManifest refuses files with a higher version and reads equal or lower ones.
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>One task on its own. Restore keeps both and gives the new one a new id,
    /// so importing the same file twice leaves two tasks.</summary>
    public const string TaskExtension = ".kbtask";
    public const string TaskFormatName = "SelvaFen.Task";

    /// <summary>
    /// These names also appear in error messages, such as "Missing tasks.json".
    /// </summary>
    private const string ManifestEntry = "manifest.json";
    private const string TasksEntry = "tasks.json";
    private const string SettingsEntry = "settings.json";
    private const string SecretsEntry = "secrets.bin";
    private const string HistoryEntry = "history.db";

    // Pbkdf2 per encryption — this guards against guessing, so cost is the point.
    internal const int KeyIterations = 600_000;
    /// <summary>
    /// These sizes fix the secrets.bin header at 16 + 12 + 16 = 44 bytes. A 32-byte key selects
    /// AES-256.
    /// </summary>
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    public const string SafetyFolderName = "Before import";

    /// <summary>
    /// Enums are written by name, so reordering an enum does not change what an old file means.
    /// Reading and Copy must use these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>password empty = file has no secrets.bin</summary>
    public static void Export(string file,
        IReadOnlyList<BackupTask> tasks,
        AppSettings settings,
        SelvaFenDatabase? history,
        string? password,
        string appVersion)
    {
        // All of this is a copy. The running app's tasks and settings are the objects handed in,
        // so nothing here may change them.
        var secrets = new Secrets
        {
            Email = SecretProtector.Unprotect(settings.Email.ProtectedPassword),
            ConfigCopy = SecretProtector.Unprotect(settings.ConfigCopyProtectedPassword)
        };

        // CleanTasks fills secrets as a side effect, so it runs before anything is written.
        var cleanTasks = CleanTasks(tasks, secrets);
        var cleanSettings = Copy(settings);
        // Only the copy is cleared. The plain passwords travel in secrets.bin alone, and only when
        // a password is given.
        cleanSettings.Email.ProtectedPassword = "";
        cleanSettings.ConfigCopyProtectedPassword = "";

        // With an empty password, manifest.Secrets is false and the secrets gathered above are
        // dropped.
        var manifest = NewManifest(FormatName, cleanTasks.Count, password, appVersion);
        manifest.Email = settings.Email.IsConfigured;
        manifest.ConfigCopyPassword = secrets.ConfigCopy.Length > 0;
        manifest.History = history is not null;

        Write(file, manifest, cleanTasks, cleanSettings, secrets, history, password);
    }

    /// <summary>One task on its own, without settings or history.</summary>
    public static void ExportTask(string file, BackupTask task, string? password, string appVersion)
    {
        var secrets = new Secrets();
        // No settings secrets are gathered here, so Email and ConfigCopy stay empty.
        var cleanTasks = CleanTasks([task], secrets);

        var manifest = NewManifest(TaskFormatName, 1, password, appVersion);
        manifest.TaskName = task.Name;

        Write(file, manifest, cleanTasks, null, secrets, null, password);
    }

    private static List<BackupTask> CleanTasks(IEnumerable<BackupTask> tasks, Secrets secrets)
    {
        var cleanTasks = tasks.Select(Copy).ToList();
        foreach (var task in cleanTasks)
        {
            // Every destination's passwords go into secrets.bin — the shared-folder password and the
            // BitLocker password alike — and never into tasks.json.
            var networkPasswords = task.Destinations.Select(d => SecretProtector.Unprotect(d.Network.ProtectedPassword)).ToList();
            // Empty strings stay in the list to keep positions aligned. For example, ["", "pw"]
            // means only the second destination has a password. A task with no password at all
            // gets no entry.
            if (networkPasswords.Any(p => p.Length > 0))
            {
                // Keyed by the original id. Readers look passwords up before any id is replaced.
                secrets.NetworkPasswords[task.Id] = networkPasswords;
            }
            task.Destinations.ForEach(d => d.Network.ProtectedPassword = "");

            var bitLockerPasswords = task.Destinations.Select(d => SecretProtector.Unprotect(d.BitLocker.ProtectedPassword)).ToList();
            if (bitLockerPasswords.Any(k => k.Length > 0))
            {
                secrets.DestinationPasswords[task.Id] = bitLockerPasswords;
            }
            task.Destinations.ForEach(d => d.BitLocker.ProtectedPassword = "");
            // A one-off approval given on this machine must not ride along.
            task.AllowMassDeletionOnce = false;
        }
        return cleanTasks;
    }

    private static ConfigManifest NewManifest(string format, int tasks, string? password, string appVersion) => new()
    {
        Format = format,
        Version = FormatVersion,
        CreatedUtc = DateTime.UtcNow,
        Computer = Environment.MachineName,
        AppVersion = appVersion,
        Tasks = tasks,
        Secrets = !string.IsNullOrEmpty(password)
    };

    private static void Write(string file, ConfigManifest manifest,
        List<BackupTask> cleanTasks, AppSettings? settings, Secrets secrets,
        SelvaFenDatabase? history, string? password)
    {
        var withSecrets = manifest.Secrets;
        string? copy = null;
        // The temp file sits beside the target, so the final move is a rename on the same volume.
        var temp = file + ".tmp";
        try
        {
            if (history is not null)
            {
                // Unfinished runs are deleted only in this copy, never in the live history.
                copy = Path.Combine(Path.GetTempPath(), $"selvafen-history-{Guid.NewGuid():N}.db");
                history.CopyTo(copy);
                // Clearing the pools releases SQLite's file handles, so the copy can be zipped and
                // then deleted.
                try { new SelvaFenDatabase(copy).DeleteUnfinishedRuns(); }
                finally { SqliteConnection.ClearAllPools(); }
            }

            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // leaveOpen lets disposing the archive write its central directory while the
                // stream can still be flushed.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    WriteJson(zip, ManifestEntry, manifest);
                    WriteJson(zip, TasksEntry, new TasksDocument { Tasks = cleanTasks });
                    if (settings is not null)
                    {
                        WriteJson(zip, SettingsEntry, settings);
                    }
                    if (withSecrets)
                    {
                        // Ciphertext does not compress, so compressing would only cost time.
                        using var entry = zip.CreateEntry(SecretsEntry, CompressionLevel.NoCompression).Open();
                        // withSecrets is true only for a non-empty password, so password is set
                        // here.
                        entry.Write(Encrypt(JsonSerializer.SerializeToUtf8Bytes(secrets, Options), password!));
                    }
                    if (copy is not null)
                    {
                        zip.CreateEntryFromFile(copy, HistoryEntry, CompressionLevel.Optimal);
                    }
                }
                // Only a finished, flushed file ever takes the export's name — a failure earlier
                // leaves whatever was there already.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, file, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, and deleting a missing file does not
            // throw.
            TryDelete(temp);
            if (copy is not null)
            {
                SelvaFenDatabase.DeleteFiles(copy);
            }
        }
    }

    public static ConfigManifest ReadManifest(string file)
    {
        using var zip = OpenZip(file);
        return ReadManifest(zip, FormatName);
    }

    public static ConfigManifest ReadTaskManifest(string file)
    {
        using var zip = OpenZip(file);
        return ReadManifest(zip, TaskFormatName);
    }

    public static ImportedTask ReadTask(string file, string? password, DateTime nowUtc,
        IReadOnlyCollection<BackupTask> existing)
    {
        using var zip = OpenZip(file);
        var manifest = ReadManifest(zip, TaskFormatName);
        var tasks = ReadTasks(zip);
        // A task file must hold exactly one task.
        if (tasks.Count != 1) throw new ConfigFileException("Damaged tasks.json", null);

        // Null without a password, so the import goes on and reports each needed password as
        // missing.
        var secrets = ReadSecrets(zip, manifest, password);
        var networkMissing = new List<string>();
        var bitLockerMissing = new List<string>();
        PrepareTasks(tasks, secrets, nowUtc, networkMissing, bitLockerMissing);

        // New id and new name — importing the same file twice leaves two tasks instead of one
        // overwriting the other.
        var task = tasks[0];
        // The id changes only after PrepareTasks, because the secrets are keyed by the id in the
        // file.
        task.Id = Guid.NewGuid();
        task.Name = UniqueName(task.Name, existing);

        return new ImportedTask(
            task,
            networkMissing.Count > 0,
            bitLockerMissing.Count > 0,
            MissingPaths([task]).Select(m => m.Path).ToList());
    }

    /// <summary>The name itself if nobody has it, otherwise the first free "{name} (n)" from 2 up.
    /// Compared without regard to case and padding, because that is how the tasks are shown.</summary>
    internal static string UniqueName(string name, IReadOnlyCollection<BackupTask> existing)
    {
        bool Taken(string candidate) => existing.Any(t =>
            t.Name.Trim().Equals(candidate.Trim(), StringComparison.CurrentCultureIgnoreCase));

        // For example, with "Daily" and "Daily (2)" taken, "Daily (3)" is returned. The name keeps
        // its own padding.
        if (!Taken(name)) return name;
        for (var n = 2; ; n++)
        {
            var candidate = $"{name} ({n})";
            if (!Taken(candidate)) return candidate;
        }
    }

    public static ImportedConfig Read(string file, string password, DateTime nowUtc)
    {
        using var zip = OpenZip(file);
        var manifest = ReadManifest(zip, FormatName);

        var tasks = ReadTasks(zip);
        // settings.json is required here, so a task file fails at this point.
        var settings = ReadJson<AppSettings>(zip, SettingsEntry);
        var secrets = ReadSecrets(zip, manifest, password);

        var networkMissing = new List<string>();
        var bitLockerMissing = new List<string>();
        PrepareTasks(tasks, secrets, nowUtc, networkMissing, bitLockerMissing);

        // Cleared first, so no protected value carried in the file survives.
        settings.Email.ProtectedPassword = "";
        var emailMissing = false;
        if (secrets?.Email is { Length: > 0 } email)
        {
            settings.Email.ProtectedPassword = SecretProtector.Protect(email);
        }
        // The file says email was configured but carried no password.
        else if (settings.Email.IsConfigured && !string.IsNullOrWhiteSpace(settings.Email.UserName))
        {
            emailMissing = true;
        }
        // The manifest says the copy had a password, but the file does not carry it —
        // warn, rather than restoring a settings file that silently cannot read the copy.
        settings.ConfigCopyProtectedPassword = SecretProtector.Protect(secrets?.ConfigCopy ?? "");

        return new ImportedConfig
        {
            Tasks = tasks,
            Settings = settings,
            EmailPasswordMissing = emailMissing,
            NetworkPasswordsMissing = networkMissing,
            BitLockerPasswordsMissing = bitLockerMissing,
            ConfigCopyPasswordMissing = manifest.ConfigCopyPassword && settings.ConfigCopyProtectedPassword.Length == 0
        };
    }

    /// <summary>
    /// Null entries are dropped, and a missing list reads as no tasks.
    /// </summary>
    private static List<BackupTask> ReadTasks(ZipArchive zip) => ReadJson<TasksDocument>(zip, TasksEntry).Tasks?.Where(t => t is not null).ToList() ?? [];

    private static Secrets? ReadSecrets(ZipArchive zip, ConfigManifest manifest, string? password)
    {
        if (!manifest.Secrets || string.IsNullOrEmpty(password))
        {
            return null;
        }
        // A missing entry is an error only when the manifest claims secrets.
        using var entry = zip.GetEntry(SecretsEntry)?.Open() ?? throw new ConfigFileException("Missing secrets.bin", null);
        using var memory = new MemoryStream();
        entry.CopyTo(memory);
        // A JSON null reads as empty secrets.
        return JsonSerializer.Deserialize<Secrets>(Decrypt(memory.ToArray(), password), Options) ?? new Secrets();
    }

    /// <summary>Turns a file's contents into tasks that can run on this machine — passwords protected
    /// again for this machine, and a schedule already behind no longer reads as overdue.</summary>
    private static void PrepareTasks(List<BackupTask> tasks, Secrets? secrets, DateTime nowUtc,
        List<string> missing, List<string> bitLockerMissing)
    {
        foreach (var task in tasks)
        {
            // A task from another computer arrives locked: a deletion bigger than the threshold
            // needs a confirmation made on THIS machine.
            task.AllowMassDeletionOnce = false;
            task.Schedule.SinceUtc = nowUtc;
            // Don't run everything at once because the horizon just moved to now.
            task.OverdueSinceUtc = nowUtc;
            TaskMigration.Repair(task);
            // Each destination's own clocks start fresh on this machine.
            for (var i = 0; i < task.Destinations.Count; i++)
            {
                task.Destinations[i].OptionalSinceUtc = nowUtc;
                task.Destinations[i].RotationSinceUtc = nowUtc;

                // Passwords are stored by destination position, so each comes back with its destination.
                var network = task.Destinations[i].Network;
                // A disabled share gets no password, even when the file carries one.
                var password = network.Enabled ? secrets?.NetworkOf(task.Id, i) ?? "" : "";
                network.ProtectedPassword = password.Length > 0 ? SecretProtector.Protect(password) : "";
                // Each task is named at most once, however many destinations lack a password.
                if (password.Length == 0 && network.IsSet() && !missing.Contains(task.Name))
                {
                    missing.Add(task.Name);
                }
                var bitLocker = task.Destinations[i].BitLocker;
                // Looked up whether or not BitLocker is enabled. Only enabled ones count as
                // missing.
                var bitLockerPassword = secrets?.BitLockerOf(task.Id, i) ?? "";
                bitLocker.ProtectedPassword = SecretProtector.Protect(bitLockerPassword);
                if (bitLockerPassword.Length == 0 && bitLocker.Enabled && !bitLockerMissing.Contains(task.Name))
                {
                    bitLockerMissing.Add(task.Name);
                }
            }
            // The mirror destination claims its own folder on this machine.
            MirrorFolders.Assign(task);
        }
    }

    /// <summary>Puts the current tasks and settings (and the history, when it is replaced) under
    /// Before import in the data folder, then writes the import's tasks and settings. History is
    /// replaced only when asked for and the export has one. Returns null while the run lock is held.</summary>
    public static ImportResult? Apply(string file, ImportedConfig config, bool includeHistory,
        SelvaFenPaths paths, SelvaFenDatabase database)
    {
        // The lock is held until the end of the method, covering the safety copy and every write.
        using var lease = RunLock.TryAcquire(paths.RunLock);
        if (lease is null)
        {
            return null;
        }
        // Checked before the safety copy, so a failing import leaves no folder behind.
        if (includeHistory && !ReadManifest(file).History)
        {
            throw new ConfigFileException("Missing history.db", null);
        }

        // Fixed-width fields, largest first, make ordinal order date order. Two applies in the
        // same second share one folder, and the later one overwrites.
        var safety = Path.Combine(paths.Folder, SafetyFolderName,
            DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(safety);
        foreach (var source in new[] { paths.Tasks, paths.Settings })
        {
            if (File.Exists(source))
            {
                File.Copy(source, Path.Combine(safety, Path.GetFileName(source)), overwrite: true);
            }
        }
        if (includeHistory)
        {
            database.CopyTo(Path.Combine(safety, Path.GetFileName(paths.Database)));
        }
        // Runs after this copy is made, so the newest copy is never the one removed.
        RemoveOldSafetyCopies(Path.Combine(paths.Folder, SafetyFolderName));

        if (includeHistory)
        {
            // History goes first. If it throws, tasks and settings are still the old ones.
            RestoreHistory(file, database);
        }
        new TaskStore(paths.Tasks).Save(config.Tasks);
        new SettingsStore(paths.Settings).Save(config.Settings);

        return new ImportResult(safety, MissingPaths(config.Tasks));
    }

    /// <summary>Only the newest five survive; timestamped names sort in date order.</summary>
    internal const int SafetyCopiesKept = 5;

    private static void RemoveOldSafetyCopies(string folder)
    {
        // Every subfolder counts toward the limit. With seven, the two that sort first are
        // deleted.
        foreach (var old in Directory.GetDirectories(folder).Order(StringComparer.Ordinal).SkipLast(SafetyCopiesKept))
        {
            try { Directory.Delete(old, recursive: true); }
            // A copy that cannot be deleted now goes next time this runs.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Sources and local destinations that are not on this machine, for the import notice.</summary>
    internal static List<(string Task, string Path)> MissingPaths(IEnumerable<BackupTask> tasks)
    {
        var missing = new List<(string, string)>();
        foreach (var task in tasks)
        {
            foreach (var source in task.Sources.Where(IsLocal))
            {
                if (!File.Exists(source) && !Directory.Exists(source))
                {
                    missing.Add((task.Name, source));
                }
            }
            // A local destination counts as missing when its drive is not there.
            foreach (var destination in task.ConfiguredDestinations().Where(IsLocal))
            {
                var drive = Path.GetPathRoot(destination);
                // A relative path has no root, so it is always listed as missing.
                if (drive is not { Length: > 0 } || !Directory.Exists(drive))
                {
                    missing.Add((task.Name, destination));
                }
            }
        }
        return missing;
    }

    /// <summary>
    /// Extended paths starting with \\?\ also count as not local here.
    /// </summary>
    private static bool IsLocal(string path) => !path.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>Extracts the stored history to a temporary file and swaps it in.</summary>
    public static void RestoreHistory(string file, SelvaFenDatabase target)
    {
        // A fresh name each time, because ExtractToFile throws when the file already exists.
        var copy = Path.Combine(Path.GetTempPath(), $"selvafen-history-{Guid.NewGuid():N}.db");
        try
        {
            // The archive is closed before ReplaceWith, so it holds no handle during the swap.
            using (var zip = OpenZip(file))
            {
                (zip.GetEntry(HistoryEntry) ?? throw new ConfigFileException("Missing history.db", null))
                    .ExtractToFile(copy);
            }

            target.ReplaceWith(copy);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            SelvaFenDatabase.DeleteFiles(copy);
        }
    }

    private static ZipArchive OpenZip(string file)
    {
        // Only a broken archive is mapped. A missing file throws FileNotFoundException unchanged.
        try { return ZipFile.OpenRead(file); }
        catch (InvalidDataException ex) { throw new ConfigFileException("Not a SelvaFen export", ex); }
    }

    private static ConfigManifest ReadManifest(ZipArchive zip, string format)
    {
        var manifest = ReadJson<ConfigManifest>(zip, ManifestEntry);
        if (manifest.Format != format)
        {
            // Say which kind of file it is, so someone who opened the wrong dialog is not told
            // a perfectly good file is broken.
            var other = manifest.Format is FormatName or TaskFormatName;
            throw new ConfigFileException(other ? "Another kind of SelvaFen export" : "Not a SelvaFen export", null)
            {
                OtherKind = other
            };
        }
        if (manifest.Version > FormatVersion)
        {
            throw new ConfigFileException("Made by a newer version of SelvaFen", null) { NewerVersion = true };
        }
        return manifest;
    }

    private static T ReadJson<T>(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new ConfigFileException("Missing " + name, null);
        try
        {
            using var stream = entry.Open();
            // The catch below does not take this exception, so an "Empty" message is never
            // relabelled "Damaged".
            return JsonSerializer.Deserialize<T>(stream, Options) ?? throw new ConfigFileException("Empty " + name, null);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            throw new ConfigFileException("Damaged " + name, ex);
        }
    }

    private static void WriteJson<T>(ZipArchive zip, string name, T value)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        JsonSerializer.Serialize(stream, value, Options);
    }

    // A deep copy through the serializer — these types carry no behaviour worth keeping.
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options)!;

    // ---- encryption ---------------------------------------------------------

    // salt(16) | nonce(12) | tag(16) | ciphertext
    internal static byte[] Encrypt(byte[] plain, string password)
    {
        // A new salt gives a new key for every call, so each key encrypts exactly once.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = DeriveKey(password, salt);
        // GCM ciphertext has the length of the plaintext.
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }
        CryptographicOperations.ZeroMemory(key);

        // A 100-byte plaintext gives 144 bytes of output.
        var output = new List<byte>();
        output.AddRange(salt);
        output.AddRange(nonce);
        output.AddRange(tag);
        output.AddRange(cipher);
        return output.ToArray();
    }

    internal static byte[] Decrypt(byte[] data, string password)
    {
        // Exactly 44 bytes is a valid empty plaintext.
        if (data.Length < SaltSize + NonceSize + TagSize)
        {
            throw new ConfigFileException("Damaged secrets.bin", null);
        }
        var salt = data.AsSpan(0, SaltSize);
        var nonce = data.AsSpan(SaltSize, NonceSize);
        var tag = data.AsSpan(SaltSize + NonceSize, TagSize);
        var cipher = data.AsSpan(SaltSize + NonceSize + TagSize);

        var key = DeriveKey(password, salt.ToArray());
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // A wrong password and an altered byte both fail the tag check, so both surface as
            // WrongPasswordException.
            aes.Decrypt(nonce, cipher, tag, plain);
            return plain;
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new WrongPasswordException();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Changing the encoding, hash, iteration count or size makes existing files unreadable.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(password), salt,
            KeyIterations, HashAlgorithmName.SHA256, KeySize);

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed class TasksDocument
    {
        public List<BackupTask> Tasks { get; set; } = [];
    }

    private sealed class Secrets
    {
        public string Email { get; set; } = "";
        public string ConfigCopy { get; set; } = "";
        /// <summary>Shared-folder passwords in the file: one list per task, by id, in destination order — the
        /// index is the position of the destination.</summary>
        public Dictionary<Guid, List<string>> NetworkPasswords { get; set; } = [];
        /// <summary>BitLocker passwords in the file: one list per task, by id, in destination order.</summary>
        public Dictionary<Guid, List<string>> DestinationPasswords { get; set; } = [];

        public string NetworkOf(Guid task, int index) => At(NetworkPasswords, task, index);
        public string BitLockerOf(Guid task, int index) => At(DestinationPasswords, task, index);

        /// <summary>
        /// A missing task, a null list, an index past the end or a null entry all give "".
        /// </summary>
        private static string At(Dictionary<Guid, List<string>>? byTask, Guid task, int index) =>
            byTask?.TryGetValue(task, out var list) == true && list is not null && index < list.Count
                ? list[index] ?? ""
                : "";
    }
}
