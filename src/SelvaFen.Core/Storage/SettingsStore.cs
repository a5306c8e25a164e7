/*
 * Reads and writes application settings as indented JSON with enums written as names, retrying
 * reads that fail on I/O and falling back to a .bak copy or to defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Storage;

/// <summary>JSON settings in ProgramData.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public SettingsStore(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public static string DefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelvaFen", "settings.json");

    /// <summary>
    /// Makes up to five attempts, 100 ms apart. The fifth I/O or access failure is thrown to the
    /// caller.
    /// </summary>
    public AppSettings Load()
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return Read();
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 5)
            {
                // the settings can be locked for a moment while being written
                Thread.Sleep(100);
            }
        }
    }

    private AppSettings Read()
    {
        // The main file is tried first, then Path plus .bak. A missing file or invalid JSON moves
        // on to the next candidate, while I/O errors go up to the retry in Load.
        foreach (var candidate in new[] { Path, Path + ".bak" })
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                using var stream = File.OpenRead(candidate);
                // A document that contains only null also yields defaults.
                return JsonSerializer.Deserialize<AppSettings>(stream, Options) ?? new AppSettings();
            }
            catch (JsonException)
            {
                // try the backup if the main file is damaged
            }
        }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        AtomicFile.Write(Path, stream => JsonSerializer.Serialize(stream, settings, Options));
    }
}
