using System.Text.Json;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Scheduling;

/// <summary>When each overdue task was last warned about by e-mail: <c>overdue-emails.json</c> in
/// the data folder, task id → UTC time.</summary>
public sealed class OverdueEmailLog(string path)
{
    /// <summary>The log, or empty when there is none or it cannot be read.</summary>
    public Dictionary<Guid, DateTime> Load() => AtomicFile.ReadJson<Dictionary<Guid, DateTime>>(path);

    /// <summary>Written whole, atomically.</summary>
    public void Save(Dictionary<Guid, DateTime> sent) => AtomicFile.Write(path, stream => JsonSerializer.Serialize(stream, sent));
}
