using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Service;

/// <summary>
/// What the agent last reported, shown by the interactive instance.
/// This is the wire format of the status pipe and of its reply; the member names
/// must not change, older installed instances still read the json by name.
/// The defaults below keep those Core-to-Core reads valid even for a reply that
/// omits them.
/// </summary>
public sealed class AgentStatus
{
    public string? RunningTask { get; set; }
    public int? RunningPercent { get; set; }
    public AgentOverall Overall { get; set; }
    public long LastRunId { get; set; }
    public string? LastRunTask { get; set; }
    public RunStatus? LastRunStatus { get; set; }
    public string? NextTask { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public List<AgentOverdue> Overdue { get; set; } = new();

    /// <summary>The interface language ("", "en" or "fr").</summary>
    public string Language { get; set; } = "";

    /// <summary>Whether the agent checks for a new version at startup.</summary>
    public bool CheckForUpdates { get; set; }

    /// <summary>A version the customer declined, never offered again.</summary>
    public string SkippedUpdateVersion { get; set; } = "";
}
